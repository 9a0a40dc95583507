/*
 * Seals and opens Enveloppe values with AES-256-GCM under a 32-byte session key. Sceller draws a
 * fresh random nonce, puts the tag after the ciphertext and binds the four routing fields as
 * associated data. Ouvrir rebuilds that associated data from the envelope's own fields. Any change
 * to those fields, the key, the nonce or the bytes therefore yields null rather than an exception.
 */
using System.Security.Cryptography;
using System.Text;

namespace GarreDex.Protocol;

/// <summary>
/// Scelle et ouvre les enveloppes sur la clé de session — le Cœur d'Abri
/// (`A.si/1`) repris à sa plus petite forme : un seul geste AEAD, plus de
/// sceau par couche. La seule entorse à `A.si/1` est le rôle de la donnée
/// associée : le sens y entre, pour qu'une réponse ne puisse pas se faire
/// passer pour une requête.
/// </summary>
public static class CoffreEnveloppe
{
    public static Enveloppe Sceller(byte[] cle, string officineId, string appareilId,
        string correlationId, string sens, ReadOnlySpan<byte> clair)
    {
        ArgumentNullException.ThrowIfNull(cle);
        // Only a 32-byte key selects AES-256 here; unlike Ouvrir, sealing throws on a bad key.
        if (cle.Length != 32) throw new ArgumentException("La clé de session fait 32 octets.", nameof(cle));

        // A new nonce on every call, since reusing one under the same GCM key breaks both secrecy
        // and integrity.
        var nonce = RandomNumberGenerator.GetBytes(Enveloppe.TailleNonce);
        // Layout is ciphertext of the plaintext's length, then the tag: a 100-byte payload gives
        // 116 bytes.
        var chiffre = new byte[clair.Length + Enveloppe.TailleMarqueur];

        using var aesgcm = new AesGcm(cle, Enveloppe.TailleMarqueur);
        // The associated data joins the four routing fields with '|' in UTF-8. Ouvrir must rebuild
        // exactly that string, in the same order, or decryption fails.
        aesgcm.Encrypt(nonce, clair, chiffre.AsSpan(0, clair.Length),
            chiffre.AsSpan(clair.Length, Enveloppe.TailleMarqueur),
            DonneesAssociees(officineId, appareilId, correlationId, sens));

        return new Enveloppe(officineId, appareilId, correlationId, sens, nonce, chiffre);
    }

    /// <summary>
    /// Le payload en clair, ou null si la clé n'ouvre pas l'enveloppe
    /// (mauvaise clé de session ou adressage altéré) : deux faces indiscernables.
    /// </summary>
    public static byte[]? Ouvrir(byte[] cle, Enveloppe enveloppe)
    {
        ArgumentNullException.ThrowIfNull(enveloppe);
        // Une clé de mauvaise longueur n'ouvre rien : même réponse neutre,
        // pas d'exception depuis le Substrat.
        if (cle is not { Length: 32 }) return null;
        if (enveloppe.Nonce is not { Length: Enveloppe.TailleNonce }) return null;
        if (enveloppe.Chiffre is not { Length: >= Enveloppe.TailleMarqueur }) return null;

        // Splits the stored bytes back into ciphertext and tag. A 16-byte Chiffre gives an empty
        // payload, and shorter ones were already turned away above.
        var longueur = enveloppe.Chiffre.Length - Enveloppe.TailleMarqueur;
        var clair = new byte[longueur];
        try
        {
            using var aesgcm = new AesGcm(cle, Enveloppe.TailleMarqueur);
            aesgcm.Decrypt(enveloppe.Nonce,
                enveloppe.Chiffre.AsSpan(0, longueur),
                enveloppe.Chiffre.AsSpan(longueur, Enveloppe.TailleMarqueur),
                clair,
                DonneesAssociees(
                    enveloppe.OfficineId,
                    enveloppe.AppareilId,
                    enveloppe.CorrelationId,
                    enveloppe.Sens));
            return clair;
        }
        catch (CryptographicException)
        {
            // A tag mismatch lands here, so a wrong key and altered routing both give null and
            // cannot be told apart.
            return null;
        }
    }

    /// <summary>
    /// Sens dans les octets associés : requête et réponse portent des octets
    /// associés différents, la substitution entre les deux fait échouer l'ouverture.
    /// </summary>
    private static byte[] DonneesAssociees(string officineId, string appareilId,
        string correlationId, string sens) =>
        Encoding.UTF8.GetBytes($"{officineId}|{appareilId}|{correlationId}|{sens}");
}
