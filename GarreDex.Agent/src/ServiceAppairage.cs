/*
 * Holds the pharmacy's identity for pairing: its id (from the settings, made once and saved), the
 * agent's ECDH key, and the pairing session in progress with its code and QR payload.
 */
using System.Security.Cryptography;
using GarreDex.Protocol;
using GarreDex.Protocol.Apparier;

namespace GarreDex.Agent;

/// <summary>
/// L'identité de l'officine pour l'appairage et la session en cours.
/// </summary>
public sealed class ServiceAppairage
{
    /// <summary>Durée de validité d'une session d'appairage.</summary>
    public static readonly TimeSpan DureeSession = TimeSpan.FromMinutes(10);

    private readonly object _verrou = new();
    private SessionAppairage? _session;

    public ServiceAppairage(ReglagesAgent reglages)
    {
        if (string.IsNullOrWhiteSpace(reglages.OfficineId))
        {
            reglages.OfficineId = Appairage.NouvelOfficineId();
            reglages.Enregistrer();
        }
        OfficineId = reglages.OfficineId;
        Cle = MagasinSecret.ChargerOuCreerCleAgent();
    }

    public string OfficineId { get; }

    /// <summary>La clé ECDH de l'agent.</summary>
    public ECDiffieHellman Cle { get; }

    /// <summary>La session encore valide, ou null.</summary>
    public SessionAppairage? SessionEnCours()
    {
        lock (_verrou)
            return _session is { } s && s.Expire > DateTimeOffset.Now ? s : null;
    }

    /// <summary>Ouvre une nouvelle session, qui remplace la précédente.</summary>
    public SessionAppairage OuvrirSession()
    {
        var secret = Appairage.NouveauSecret();
        var session = new SessionAppairage(
            Appairage.ComposerCode(OfficineId, secret),
            Appairage.ComposerQr(OfficineId, secret, Appairage.ExporterClePublique(Cle)),
            secret,
            DateTimeOffset.Now + DureeSession);
        lock (_verrou)
            _session = session;
        return session;
    }

    /// <summary>
    /// Ouvre la preuve d'une demande avec la clé de session (clé de l'agent, clé du téléphone,
    /// secret de la session en cours) et la compare à ce que l'agent sait de lui-même. Rend la
    /// clé de session, ou null si la preuve ne tient pas.
    /// </summary>
    public byte[]? VerifierPreuve(DemandeAppairage demande)
    {
        if (SessionEnCours() is not { } session || demande.OfficineId != OfficineId) return null;
        if (Appairage.ImporterClePublique(demande.ClePubliqueTelephone) is not { } cleTelephone) return null;
        var cle = Appairage.DeriverCleSession(Cle, cleTelephone, session.Secret, OfficineId);
        if (demande.Preuve.AppareilId != demande.AppareilId || CoffreEnveloppe.Ouvrir(cle, demande.Preuve) is not { } clair)
            return null;
        try
        {
            var preuve = System.Text.Json.JsonSerializer.Deserialize<PreuveAppairage>(clair, ProtocoleJson.Options);
            return preuve?.OfficineId == OfficineId
                && preuve.Hash == PreuveAppairage.Empreinte(Appairage.ExporterClePublique(Cle)) ? cle : null;
        }
        catch (System.Text.Json.JsonException) { return null; }
    }
}
