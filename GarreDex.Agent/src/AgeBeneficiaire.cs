/*
 * Reads the birth date that CHIFA keeps as text (dd/MM/yyyy, yyyy-MM-dd, or a year alone) and
 * gives the age shown on the patient sheet.
 */
using System.Globalization;

namespace GarreDex.Agent;

internal static class AgeBeneficiaire
{
    static readonly string[] Formats = ["dd/MM/yyyy", "d/M/yyyy", "yyyy-MM-dd", "yyyyMMdd"];

    /// <summary>La naissance lue ; une annee seule compte pour son 31 decembre, pour que l'age
    /// reste un plancher. Null si illisible ou dans le futur.</summary>
    public static DateOnly? Lire(string? texte, DateOnly aujourdhui)
    {
        var t = texte?.Trim() ?? string.Empty;
        if (t.Length >= 4 && int.TryParse(t[^4..], NumberStyles.None, CultureInfo.InvariantCulture, out var annee)
            && (t.Length == 4 || t.StartsWith("00/00/", StringComparison.Ordinal)) && annee is > 1800 and < 10000)
            return Garder(new DateOnly(annee, 12, 31), aujourdhui);
        return DateOnly.TryParseExact(t, Formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
            ? Garder(date, aujourdhui) : null;
    }

    static DateOnly? Garder(DateOnly date, DateOnly aujourdhui) => date <= aujourdhui ? date : null;

    public static int? AnsAuMoins(DateOnly? naissance, DateOnly aujourdhui)
    {
        if (naissance is not { } n) return null;
        var ans = aujourdhui.Year - n.Year;
        return n.AddYears(ans) > aujourdhui ? ans - 1 : ans;
    }

    public static string? Texte(DateOnly? naissance, DateOnly aujourdhui)
    {
        if (AnsAuMoins(naissance, aujourdhui) is not { } ans) return null;
        if (ans >= 2) return $"{ans} ans";
        var mois = (aujourdhui.Year - naissance!.Value.Year) * 12 + aujourdhui.Month - naissance.Value.Month
            - (aujourdhui.Day < naissance.Value.Day ? 1 : 0);
        return $"{Math.Max(mois, 0)} mois";
    }
}
