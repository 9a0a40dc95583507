namespace GarreDex.Protocol.Apparier;

/// <summary>
/// Une session d'appairage ouverte sur le poste : le code à saisir, la charge du QR, le secret qui
/// les fonde et l'heure où elle cesse de valoir.
/// </summary>
public sealed record SessionAppairage(string Code, string Qr, string Secret, DateTimeOffset Expire);
