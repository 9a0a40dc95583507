/*
 * Carries the phone pairing exchange: the request sends the device identity and the phone's public
 * key in clear, along with a sealed proof envelope and an optional sealed account envelope. The
 * reply returns success, an optional error and the pharmacy name.
 */
namespace GarreDex.Protocol;

/// <summary>
/// Appairage du téléphone.
/// Le téléphone prouve qu'il tient la clé publique de l'officine (fingerprint + nom,
/// passés en clair par le lien) en renvoyant cette clé scellée pour l'officine.
/// Le poste ouvre, compare à ce qu'il lit LUI-MÊME en base, et répond.
/// </summary>
public sealed record DemandeAppairage(
    string OfficineId,            // fingerprint de clé publique — en clair
    string AppareilId,
    string NomAppareil,
    string ClePubliqueTelephone,  // PEM SubjectPublicKeyInfo — en clair
    Enveloppe Preuve,             // {"officine_id":…,"hash":sha256(clé), scellé pour officineId}
    Enveloppe? CompteScelle = null) // identifiants chiffrés pour le téléphone
{
    /// <summary>
    /// Corrélation dédiée de la réponse portant le compte ; sans ce suffixe
    /// c'est la preuve seule.
    /// </summary>
    public static string CorrelationCompte(string appareilId) => appareilId + ":compte";

    /// <summary>
    /// Being a const, 256 is copied into every assembly that reads it at build time, so changing it
    /// means rebuilding those assemblies.
    /// </summary>
    public const int CompteMax = 256;
}

public sealed record ReponseAppairage(
    bool Ok,
    string? Erreur = null,
    string? NomPharmacie = null);
