/*
 * Normalises a typed Algerian phone number to its national digit string and groups it for display.
 * Normaliser keeps only ASCII digits, swaps a leading +213 or 00213 for a single leading zero,
 * then accepts 9 or 10 digits that begin with 0 followed by a non-zero digit. EstValide and
 * Afficher both go through Normaliser, so they share one acceptance rule.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GarreDex.Protocol;

/// <summary>
/// Normalisation et affichage du numéro de téléphone saisi pour un affilié.
/// </summary>
public static class NumeroTelephone
{
    private const string IndicatifPlus = "+213";
    private const string IndicatifZeros = "00213";

    /// <summary>Plus court numéro algérien reconnu — fixe (<c>021 12 34 56</c>).</summary>
    public const int LongueurMinimale = 9;

    /// <summary>Plus long numéro reconnu — mobile (<c>0550 12 34 56</c>).</summary>
    public const int LongueurMaximale = 10;

    /// <summary>Format humain attendu, affiché tel quel sous le champ en cas de refus.</summary>
    public const string Attendu =
        "Entrez un numéro algérien : 10 chiffres pour un mobile (0550 12 34 56), "
        + "9 pour un fixe (021 12 34 56). L'indicatif +213 est accepté.";

    /// <summary>
    /// Rend le numéro dans la forme nationale — chiffres seuls, zéro initial, 9 ou 10
    /// caractères — ou <c>null</c> pour une saisie vide ou non reconnue.
    /// </summary>
    public static string? Normaliser(string? saisi)
    {
        if (saisi is null)
        {
            return null;
        }

        // Every non-digit, including spaces, dots and the plus sign, is dropped. Input with no
        // digits at all is rejected.
        string chiffres = new(saisi.Where(char.IsAsciiDigit).ToArray());
        if (chiffres.Length == 0)
        {
            return null;
        }

        string brut = saisi.Trim();
        if (brut.StartsWith(IndicatifPlus, StringComparison.Ordinal))
        {
            // The plus sign is already gone from the digits, so only 213 is cut: +213 550 12 34 56
            // gives 550123456, then 0550123456. The prefix must be written unbroken at the start;
            // with a space inside it, the 12 digits fail the length check.
            chiffres = National(chiffres.Substring(IndicatifPlus.Length - 1));
        }
        else if (brut.StartsWith(IndicatifZeros, StringComparison.Ordinal))
        {
            // All five digits of 00213 are still present, so all five are cut.
            chiffres = National(chiffres.Substring(IndicatifZeros.Length));
        }

        if (chiffres.Length is < LongueurMinimale or > LongueurMaximale)
        {
            return null;
        }

        // Length is at least 9 here, so reading index 1 is in range. Numbers that open with 00 are
        // rejected.
        return chiffres[0] is '0' && chiffres[1] is not '0' ? chiffres : null;
    }

    private static string National(string apresIndicatif) =>
        apresIndicatif.StartsWith('0') ? apresIndicatif : "0" + apresIndicatif;

    /// <summary>Vrai si la saisie est reconnue au sens de <see cref="Normaliser"/>.</summary>
    public static bool EstValide(string? saisi) => Normaliser(saisi) is not null;

    /// <summary>
    /// Numéro groupé pour l'affichage (<c>0550 12 34 56</c>, <c>021 12 34 56</c>) ; une
    /// saisie non reconnue est rendue telle quelle, sans blancs autour.
    /// </summary>
    public static string Afficher(string? numero)
    {
        string? normalise = Normaliser(numero);
        if (normalise is null)
        {
            return numero?.Trim() ?? string.Empty;
        }

        // A 10-digit mobile gets a four-digit prefix and a 9-digit fixed line a three-digit one.
        // Either way six digits remain, grouped in pairs, so 021123456 becomes 021 12 34 56.
        string prefixe = normalise.Length == LongueurMaximale ? normalise.Substring(0, 4) : normalise.Substring(0, 3);
        string reste = normalise.Substring(prefixe.Length);
        var groupes = new List<string> { prefixe };
        for (int i = 0; i < reste.Length; i += 2)
        {
            groupes.Add(reste.Substring(i, Math.Min(2, reste.Length - i)));
        }

        return string.Join(' ', groupes);
    }
}
