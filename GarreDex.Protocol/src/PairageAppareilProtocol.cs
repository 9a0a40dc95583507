/*
 * Turns raw bytes into short readable codes and back, maps a beneficiary rank string to a
 * relationship label, and builds LIKE search patterns from free text. Encoding and decoding share
 * one 32-symbol alphabet, so text made by Encoder, split by Grouper, decodes again through
 * Decoder. The catalogue helpers all go through Normaliser first, so patterns and checks see the
 * same trimmed upper-case text.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace GarreDex.Protocol;

/// <summary>
/// Base 32 lisible, sans remplissage. Le décodage ignore les séparateurs et accepte les
/// confusions de lecture 0/O, 1/I/L et V/U.
/// </summary>
public static class Base32Lisible
{
    /// <summary>
    /// Index in this string is the 5-bit value; I, L, O and U are absent, which leaves them free to
    /// be folded onto 1, 0 and V when decoding.
    /// </summary>
    private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    /// <summary>
    /// Each byte enters the accumulator and a symbol leaves per 5 bits, high bits first; one byte
    /// 0xFF gives 31 then a padded 28, so "ZW", and empty input gives "". Only the low bits of
    /// tampon are ever read, so bits shifted past the int's top are never used.
    /// </summary>
    public static string Encoder(ReadOnlySpan<byte> donnees)
    {
        var texte = new StringBuilder();
        var tampon = 0;
        var bits = 0;
        foreach (var octet in donnees)
        {
            tampon = (tampon << 8) | octet;
            bits += 8;
            while (bits >= 5)
            {
                texte.Append(Alphabet[(tampon >> (bits - 5)) & 31]);
                bits -= 5;
            }
        }

        // The 1 to 4 leftover bits are padded with zeros on the right into one last symbol; no '='
        // padding is added.
        if (bits > 0)
            texte.Append(Alphabet[(tampon << (5 - bits)) & 31]);
        return texte.ToString();
    }

    /// <summary>
    /// Returns null for null or blank text or any symbol left outside the alphabet after folding;
    /// trailing bits short of a byte are dropped, so "ZW" decodes back to a single 0xFF.
    /// </summary>
    public static byte[]? Decoder(string? texte)
    {
        if (string.IsNullOrWhiteSpace(texte))
            return null;

        var sortie = new List<byte>();
        var tampon = 0;
        var bits = 0;
        foreach (var brut in texte)
        {
            // Separators are skipped, so Grouper's dashed output decodes unchanged.
            if (brut is '-' or ' ' or '\t')
                continue;
            var caractere = char.ToUpperInvariant(brut) switch
            {
                'O' => '0',
                'I' or 'L' => '1',
                'U' => 'V',
                var signe => signe,
            };
            var valeur = Alphabet.IndexOf(caractere);
            if (valeur < 0)
                return null;

            tampon = (tampon << 5) | valeur;
            bits += 5;
            if (bits >= 8)
            {
                sortie.Add((byte)((tampon >> (bits - 8)) & 0xff));
                bits -= 8;
            }
        }

        return [.. sortie];
    }

    /// <summary>
    /// Inserts '-' before every taille-th character: "ABCDEFGHJ" with 4 gives "ABCD-EFGH-J"; null
    /// or empty input comes back as is.
    /// </summary>
    public static string Grouper(string code, int taille = 4)
    {
        if (string.IsNullOrEmpty(code))
            return code;
        var texte = new StringBuilder(code.Length + (code.Length / taille));
        for (var i = 0; i < code.Length; i++)
        {
            if (i > 0 && i % taille == 0)
                texte.Append('-');
            texte.Append(code[i]);
        }
        return texte.ToString();
    }
}

public static class BeneficiaireChifa
{
    public static string Lien(string? rangAd)
    {
        var brut = (rangAd ?? string.Empty).Trim();
        // The all-zero test comes before the switch, otherwise "00" would fall into the '0' case
        // and read as a child.
        if (brut.Length == 0 || brut.TrimStart('0').Length == 0)
            return "Assuré";

        // Only the first character after trimming decides: "01" gives Enfant, "80" Conjoint, "5"
        // Ayant droit.
        return brut[0] switch
        {
            '0' => "Enfant",
            '8' => "Conjoint",
            '9' => "Ascendant",
            _ => "Ayant droit",
        };
    }

    /// <summary>
    /// Null parts become empty, so two nulls yield "-".
    /// </summary>
    public static string Cle(string? numAssure, string? rangAd) =>
        $"{(numAssure ?? string.Empty).Trim()}-{(rangAd ?? string.Empty).Trim()}";

    /// <summary>Nom puis prénom ; les parties vides sont omises.</summary>
    public static string NomComplet(string? nom, string? prenom)
    {
        // Parts empty after Resserrer are filtered out, so no stray space appears; when both are
        // empty a fixed label is returned.
        var complet = string.Join(" ", new[] { TexteChifa.Resserrer(nom), TexteChifa.Resserrer(prenom) }.Where(morceau => morceau.Length > 0));
        return complet.Length == 0 ? "Bénéficiaire sans nom" : complet;
    }
}

public static class CatalogueChifa
{
    private const string LettresAccentuables = "AEIOUYC";

    /// <summary>
    /// Null becomes "", and the invariant upper-casing keeps results independent of the machine's
    /// culture.
    /// </summary>
    public static string Normaliser(string? texte) => (texte ?? string.Empty).Trim().ToUpperInvariant();

    /// <summary>Motif LIKE contenant le texte normalisé, jokers échappés.</summary>
    public static string MotifExact(string? texte) => "%" + Echapper(Normaliser(texte)) + "%";

    /// <summary>
    /// Chaque voyelle, Y ou C devient un joker d'un caractère pour tolérer les lettres accentuées.
    /// </summary>
    public static string MotifJoker(string? texte)
    {
        // "aspirine" becomes "%_SP_R_N_%"; an already accented letter such as É is not in the list
        // and is kept as is.
        var normalise = Normaliser(texte);
        var motif = new StringBuilder(normalise.Length + 2).Append('%');
        foreach (var caractere in normalise)
            if (LettresAccentuables.Contains(caractere))
                motif.Append('_');
            else
            {
                // Other LIKE wildcards and the backslash itself are prefixed with a backslash so
                // they match literally.
                if (caractere is '%' or '\\' or '_')
                    motif.Append('\\');
                motif.Append(caractere);
            }

        return motif.Append('%').ToString();
    }

    /// <summary>
    /// Four or more normalised characters are required, so "abc" returns false.
    /// </summary>
    public static bool JokerUtile(string? texte) => Normaliser(texte).Length >= 4;

    public static bool PorteUnPointDInterrogation(string? valeur) => valeur?.Contains('?') == true;

    /// <summary>
    /// Null, zero and negative prices all return false.
    /// </summary>
    public static bool ATarifRef(decimal? tarifRef) => tarifRef is > 0m;

    private static string Echapper(string valeur)
    {
        var texte = new StringBuilder(valeur.Length);
        foreach (var caractere in valeur)
        {
            if (caractere is '%' or '\\' or '_')
                texte.Append('\\');
            texte.Append(caractere);
        }
        return texte.ToString();
    }
}
