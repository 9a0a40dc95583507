/*
 * Opens a database password that the portal encrypted to the agent's ephemeral RSA key and signed.
 * TenterOuvrir rebuilds the signed message with MessageSigne from the version, the SHA-256
 * fingerprint of the ephemeral key's SubjectPublicKeyInfo, and the Base64 ciphertext. It verifies
 * the portal's PKCS#1 SHA-256 signature over that message, and only then decrypts with
 * OAEP-SHA256. Outcomes come back as a bool plus out strings.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace GarreDex.Agent;

/// <summary>
/// Le mot de passe de la base Chifa, remis par le portail sous enveloppe — chiffré pour la clé éphémère de
/// l'agent, signé par le portail, dont la clé publique est inscrite dans le code.
///
/// Le message signé porte la version et l'empreinte (SHA-256) de la clé publique de l'agent : une enveloppe
/// trafiquée, ou faite pour une autre clé, ne passe pas la vérification de signature.
/// </summary>
public static class EnveloppeSecretChifa
{
    /// <summary>Marque de la signature, incluse dans le message signé.</summary>
    public const string Domaine = "SPCHIFA1";

    public const int TailleCle = 3072;

    /// <summary>
    /// TenterOuvrir uses this key unless a different XML key is passed as its last argument.
    /// </summary>
    public const string ClePubliquePortail = "<RSAKeyValue><Modulus>2H2mpQ/Jr3KK9Evj+9D5jlZ09+VEZRhENc0XdNmiwJIyswvjsYz1IQaOTvH1rIXatriS5UR0W7riz1jJ1l2PIzr43tPMdX7qdckOfqqd07B8KGmYbNKMPCwZzYhIwowEw/CsCeWx/YsBF6mqieDCZz28uHmztjJbxSQO6MW70k+NSFsRmLDFgwVFhGwP9oc66mMHhcobps+94IAgubUThB30YazBkN7VZtE/qxAOPeCm6+98ZGahkPpIPHiC/3Zbj1rJmywJ70k7T19RQjLWSix9d1JPKUGAv/yotgpshVJjl9ufFMf4KClMzIDHqULznGHUedV9GEqFaht8hAdZdQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

    /// <summary>
    /// The fields are joined by newlines in a fixed order, and the portal must produce exactly
    /// these bytes. A null ciphertext is signed the same as an empty one.
    /// </summary>
    public static byte[] MessageSigne(int version, byte[] spki, string chiffreB64)
    {
        var empreinte = Convert.ToBase64String(SHA256.HashData(spki));
        return Encoding.UTF8.GetBytes($"{Domaine}\n{version}\n{empreinte}\n{chiffreB64 ?? string.Empty}");
    }

    /// <summary>
    /// Vérifie la signature du portail, puis ouvre l'enveloppe avec la clé éphémère. Une enveloppe vide mais
    /// bien signée est acceptée, sans mot de passe.
    /// </summary>
    public static bool TenterOuvrir(RSA cleEphemere, int version, string chiffreB64, string signatureB64,
        out string? motDePasse, out string? erreur, string clePubliquePortailXml = ClePubliquePortail)
    {
        motDePasse = null;
        erreur = null;
        try
        {
            // A zero or negative version is refused before any cryptographic work.
            if (version <= 0) { erreur = "version invalide"; return false; }

            // D'abord la signature : sans elle, l'enveloppe peut venir de n'importe qui.
            var spki = cleEphemere.ExportSubjectPublicKeyInfo();
            using (var publique = RSA.Create())
            {
                publique.FromXmlString(clePubliquePortailXml);
                // A null signature is treated as an empty Base64 string. Malformed Base64 throws
                // FormatException, which is caught below.
                if (!publique.VerifyData(MessageSigne(version, spki, chiffreB64), Convert.FromBase64String(signatureB64 ?? ""), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                {
                    erreur = "signature du portail invalide";
                    return false;
                }
            }

            // Enveloppe vide légitime : le portail n'a pas de mot de passe à remettre.
            if (string.IsNullOrEmpty(chiffreB64)) return true;
            // Reached only after a valid signature with a non-empty ciphertext. The empty case has
            // already returned true with motDePasse still null.
            var brut = cleEphemere.Decrypt(Convert.FromBase64String(chiffreB64), RSAEncryptionPadding.OaepSHA256);
            try { motDePasse = Encoding.UTF8.GetString(brut); }
            finally { CryptographicOperations.ZeroMemory(brut); }
            return true;
        }
        catch (Exception e) when (e is CryptographicException or FormatException)
        {
            // Only the exception type name reaches erreur. Exceptions other than these two types
            // propagate.
            erreur = "enveloppe illisible (" + e.GetType().Name + ")";
            motDePasse = null;
            return false;
        }
    }
}
