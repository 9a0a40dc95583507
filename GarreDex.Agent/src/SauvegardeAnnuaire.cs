/*
 * Converts directory rows into a sealed byte array and back, and merges two row lists. Sceller
 * serialises the rows to JSON. It derives an AES-256 key from the trimmed passphrase and a fresh
 * random salt, then lays out header (magic, salt, nonce), tag and ciphertext. Ouvrir slices the
 * same layout, rebuilds the header, and passes it as associated data. Both depend on Entete and
 * Cle producing identical bytes on each side.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GarreDex.Protocol;

namespace GarreDex.Agent;

/// <summary>
/// NumAssure and RangAd together form the merge key in Fusionner; MajLe decides which row wins.
/// </summary>
public sealed record LigneAnnuaire(string NumAssure, string RangAd, string Numero, DateTimeOffset MajLe);

/// <summary>
/// La sauvegarde de l'annuaire, <b>scellée par une phrase de passe</b>.
///
/// C'est le fichier qui fait voyager l'annuaire d'un poste à l'autre, donc le fichier qui sort du poste.
/// Il est donc chiffré <b>à l'intérieur</b>, avec une phrase de passe choisie par l'officine : un fichier
/// intercepté ne livre rien.
///
/// Chiffrement authentifié (AES-256-GCM) avec une clé tirée de la phrase (PBKDF2) : un fichier trafiqué,
/// une phrase de passe qui ne convient pas — l'un et l'autre sont des échecs nets, jamais de la lecture qui se fait.
/// </summary>
public static class SauvegardeAnnuaire
{
    private static readonly byte[] Magie = "SCOANN01"u8.ToArray();
    /// <summary>
    /// Layout is 8 bytes of magic, 16 of salt, 12 of nonce and 16 of tag, then ciphertext. The
    /// smallest accepted file is therefore 52 bytes. Changing any size makes existing files
    /// unreadable.
    /// </summary>
    private const int TailleSel = 16, TailleNonce = 12, TailleMarqueur = 16;

    /// <summary>600 000 tours de PBKDF2-SHA256. Ajuster cette valeur casse la lecture des sauvegardes
    /// existantes.</summary>
    public const int Tours = 600_000;

    public const int LongueurPhraseMinimale = 12;

    public static readonly string PhraseAttendue =
        $"Choisissez une phrase de passe d'au moins {LongueurPhraseMinimale} caractères. "
        + "Ce fichier est fait pour sortir du poste : c'est elle, et elle seule, qui protège les numéros de vos patients. "
        + "Notez-la ailleurs — sans elle, la sauvegarde est définitivement illisible.";

    /// <summary>
    /// Precision is to the minute, so two seals within the same minute get the same name.
    /// </summary>
    public static string NomFichier(DateTimeOffset quand)
        => FormattableString.Invariant($"annuaire-{quand:yyyyMMdd-HHmm}.scoann");

    public static byte[] Sceller(IReadOnlyList<LigneAnnuaire> lignes, string phrase)
    {
        ArgumentNullException.ThrowIfNull(lignes);
        // Length is counted on the trimmed phrase, and Cle trims too. Surrounding spaces neither
        // help reach 12 characters nor change the key. A null phrase counts as empty.
        if ((phrase ?? string.Empty).Trim().Length < LongueurPhraseMinimale)
            throw new ArgumentException(PhraseAttendue, nameof(phrase));

        var clair = JsonSerializer.SerializeToUtf8Bytes(lignes, ProtocoleJson.Options);
        // A fresh salt gives a fresh key on every seal, so the same rows and phrase sealed twice
        // produce different files.
        var sel = RandomNumberGenerator.GetBytes(TailleSel);
        var nonce = RandomNumberGenerator.GetBytes(TailleNonce);
        var entete = Entete(sel, nonce);

        var chiffre = new byte[clair.Length];
        var marqueur = new byte[TailleMarqueur];
        using var gcm = new AesGcm(Cle(phrase, sel), TailleMarqueur);
        // Binding the header as associated data makes Decrypt fail if the magic, salt or nonce are
        // altered, even though they are stored unencrypted.
        gcm.Encrypt(nonce, clair, chiffre, marqueur, entete);

        // The tag precedes the ciphertext. This is why Ouvrir reads the tag at offset 36 and the
        // ciphertext from offset 52.
        return [.. entete, .. marqueur, .. chiffre];
    }

    public static IReadOnlyList<LigneAnnuaire> Ouvrir(byte[] fichier, string phrase)
    {
        var minimum = Magie.Length + TailleSel + TailleNonce + TailleMarqueur;
        if (fichier is null || fichier.Length < minimum
            || !fichier.AsSpan(0, Magie.Length).SequenceEqual(Magie))
            throw new InvalidOperationException("Ce fichier n'est pas une sauvegarde d'annuaire SelvaZo.");
        // Only empty or whitespace phrases are refused here. A phrase shorter than the sealing
        // minimum simply derives the wrong key and fails at Decrypt.
        if (string.IsNullOrWhiteSpace(phrase))
            throw new InvalidOperationException("Entrez la phrase de passe de cette sauvegarde.");

        var sel = fichier.AsSpan(Magie.Length, TailleSel).ToArray();
        var nonce = fichier.AsSpan(Magie.Length + TailleSel, TailleNonce).ToArray();
        var marqueur = fichier.AsSpan(minimum - TailleMarqueur, TailleMarqueur).ToArray();
        var chiffre = fichier.AsSpan(minimum).ToArray();
        var clair = new byte[chiffre.Length];

        try
        {
            using var gcm = new AesGcm(Cle(phrase, sel), TailleMarqueur);
            gcm.Decrypt(nonce, chiffre, marqueur, clair, Entete(sel, nonce));
        }
        catch (AuthenticationTagMismatchException)
        {
            // A wrong phrase and a modified file both raise the same tag mismatch, so this message
            // cannot tell them apart.
            throw new InvalidOperationException("Phrase de passe incorrecte, ou fichier abîmé. Sans la bonne phrase, cette sauvegarde ne peut pas être ouverte — personne ne peut la récupérer à votre place.");
        }

        // A payload of JSON null yields an empty list rather than null.
        return JsonSerializer.Deserialize<List<LigneAnnuaire>>(clair, ProtocoleJson.Options) ?? [];
    }

    /// <summary>Fusionne deux annuaires : pour chaque bénéficiaire, la fiche la plus récente l'emporte. On ne
    /// perd jamais un numéro au profit d'un fichier plus pauvre.</summary>
    public static IReadOnlyList<LigneAnnuaire> Fusionner(
        IReadOnlyList<LigneAnnuaire> existant, IReadOnlyList<LigneAnnuaire> importe)
    {
        ArgumentNullException.ThrowIfNull(existant);
        ArgumentNullException.ThrowIfNull(importe);

        var parCle = new Dictionary<string, LigneAnnuaire>(StringComparer.Ordinal);
        foreach (var ligne in existant.Concat(importe))
        {
            var cle = BeneficiaireChifa.Cle(ligne.NumAssure, ligne.RangAd);
            // Because of the strict comparison, a tie keeps the row seen first. Existing rows come
            // first, so with equal MajLe the existing row stays; an imported row one minute newer
            // replaces it.
            if (!parCle.TryGetValue(cle, out var retenu) || ligne.MajLe > retenu.MajLe)
                parCle[cle] = ligne;
        }
        // Output order is the dictionary's enumeration order; the code applies no sort.
        return [.. parCle.Values];
    }

    private static byte[] Entete(byte[] sel, byte[] nonce) => [.. Magie, .. sel, .. nonce];

    /// <summary>
    /// The 32-byte output is the AES-256 key. Trimming here must match the trimmed length check in
    /// Sceller.
    /// </summary>
    private static byte[] Cle(string phrase, byte[] sel)
        => Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(phrase.Trim()), sel, Tours, HashAlgorithmName.SHA256, 32);
}
