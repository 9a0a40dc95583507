/*
 * Two pure static helpers for hand-typed prescriber names. Normaliser reduces a name to unaccented
 * uppercase letters and digits for use as a grouping key. Afficher separately picks which raw
 * spelling to display from a set of entries. Neither calls the other, so the displayed spelling
 * never changes the key.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace GarreDex.Protocol;

/// <summary>
/// Identité d'un prescripteur, pour regrouper les ordonnances d'un même médecin
/// taguées « en attente (médecin…) ».
/// </summary>
/// <remarks>
/// Deux missions, toutes deux pures :
/// <list type="bullet">
/// <item>
/// <description>
/// <b>Regrouper</b> — <see cref="Normaliser"/> sert de clé au compteur. On n'y
/// garde que les lettres et les chiffres, sans accents et en majuscules : la casse,
/// les accents, les espaces et la ponctuation ne distinguent donc pas deux frappes.
/// Aucun titre n'est retiré.
/// </description>
/// </item>
/// <item>
/// <description>
/// <b>Afficher</b> — <see cref="Afficher"/> choisit la graphie à présenter.
/// Les frappes tapées à la main divergent souvent à la marge (casse, espaces) ;
/// la graphie la plus répandue l'emporte pour l'œil, sans jamais alimenter le
/// regroupement.
/// </description>
/// </item>
/// </list>
/// </remarks>
public static partial class Prescripteur
{
    /// <summary>Forme canonique servant de clé de regroupement, ou <c>null</c>.</summary>
    public static string? Normaliser(string? nom)
    {
        if (string.IsNullOrWhiteSpace(nom))
        {
            return null;
        }

        // Décomposition NFD pour retirer les accents un par un ; seules les lettres
        // et chiffres survivent (espaces et ponctuation disparaissent au passage).
        var decompose = nom.Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(decompose.Length);
        foreach (var car in decompose)
        {
            // After FormD, "É" becomes "E" followed by a combining acute accent, which is a
            // NonSpacingMark and is dropped, so "Dr. Éric" yields "DRERIC".
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(car)
                == System.Globalization.UnicodeCategory.NonSpacingMark)
            {
                continue; // la marque d'accent se glisse ici : on la saute
            }

            if (char.IsLetterOrDigit(car))
            {
                sb.Append(char.ToUpperInvariant(car));
            }
        }

        // Input made only of spaces or punctuation, such as "-- .", leaves nothing behind and
        // returns null like blank input, so it never becomes a key.
        return sb.Length == 0 ? null : sb.ToString();
    }

    /// <summary>
    /// Choix du libellé affiché : la frappe la plus fréquente l'emporte, avec
    /// départage déterministe (la plus longue, puis l'ordre ordinal), et ses
    /// espaces multiples sont réduits à un seul. Ne sert qu'à l'affichage.
    /// </summary>
    public static string Afficher(IEnumerable<string> frappes)
    {
        ArgumentNullException.ThrowIfNull(frappes);
        // Null or blank entries are dropped and the rest are grouped ordinally, so "Dr  Ali" and
        // "DR ALI" count separately. For example, ["Dr  Ali", "Dr  Ali", "DR ALI"] picks "Dr  Ali"
        // with a count of 2; on a tie of counts the longer key wins, then the ordinal-first one.
        var meilleure = frappes
            .Select(f => f?.Trim() ?? string.Empty)
            .Where(f => f.Length > 0)
            .GroupBy(f => f, StringComparer.Ordinal)
            .OrderByDescending(g => g.Count())
            .ThenByDescending(g => g.Key.Length)
            .ThenBy(g => g.Key, StringComparer.Ordinal)
            .FirstOrDefault();
        // Double spaces are collapsed only after the choice, so spacing variants still compete as
        // distinct spellings; "Dr  Ali" is returned as "Dr Ali". With no usable entry the result
        // is an empty string.
        return meilleure is null ? string.Empty : EspacesReduits().Replace(meilleure.Key, " ");
    }

    /// <summary>
    /// Matches runs of two or more whitespace characters, tabs and newlines included, and each run
    /// is replaced by a single space; a lone tab is left unchanged.
    /// </summary>
    [GeneratedRegex(@"\s{2,}")]
    private static partial Regex EspacesReduits();
}
