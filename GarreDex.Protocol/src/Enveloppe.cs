/*
 * Holds one sealed message: four readable routing strings beside a random 12-byte nonce and a
 * ciphertext whose last 16 bytes are the AES-GCM tag. CoffreEnveloppe builds it and opens it.
 */
namespace GarreDex.Protocol;

/// <summary>
/// Le colis d'un message sur le désert.
///
/// ├───── Les colonnes d'adressage, lisibles, qui guident le tri : l'officine
/// │      est un routage, pas un nom ; l'appareil dit « ici », la corrélation dit
/// │      « pour laquelle » ; le sens dit le rang dans l'exploitation
/// │      (requête ou réponse).
/// └───── Le payload, chiffré dans la forme de l'Abri `A.si/1` :
///        nonce aléatoire jamais réutilisé, AEAD AES-256-GCM sous la clé de
///        session. Les colonnes d'adressage servent de données associées :
///        elles ne peuvent pas être altérées sans que l'ouverture échoue.
///
/// Le tiers qui trie la file (l'Adjoint, ou le substrat) voit l'adressage,
/// pas le hors-champ : le clair reste chez les deux officines.
/// </summary>
public sealed record Enveloppe(
    string OfficineId,
    string AppareilId,
    string CorrelationId,
    string Sens,
    byte[] Nonce,
    byte[] Chiffre)
{
    /// <summary>
    /// These are the values used for Sens. Sens goes into the associated data, so an envelope
    /// sealed as requete will not open after being relabelled reponse.
    /// </summary>
    public const string SensRequete = "requete";
    public const string SensReponse = "reponse";

    /// <summary>Marque d'intégrité AEAD accolée au chiffré : 16 octets.</summary>
    public const int TailleMarqueur = 16;

    /// <summary>Nonce AEAD : 12 octets.</summary>
    public const int TailleNonce = 12;
}
