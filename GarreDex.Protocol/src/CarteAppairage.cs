namespace GarreDex.Protocol;

/// <summary>Identité remise à l'officine pré-appairée en agence.</summary>
public sealed record CarteAppairage(int Version, string OfficineId, string Secret, string ClePubliqueAgent, string? Relais = null);
