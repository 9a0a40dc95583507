/*
 * Turns an insurer's semicolon-separated payment snapshot into an EtatCnas. Analyser sorts each
 * piece into a date or an amount and derives a verdict from them. Resumer then builds a readable
 * line from the same values, labelling dates by position and formatting the amount in dinars.
 */
using System.Globalization;
using GarreDex.Protocol.Presentation;

namespace GarreDex.Protocol;

/// <summary>État de paiement d'un bordereau CNAS, lu de son instantané <c>payeCNAS</c>.</summary>
public sealed record EtatCnas(
    VerdictPaiement Verdict,
    IReadOnlyList<string> Dates,
    decimal? Montant,
    string? Resume);

/// <summary>
/// L'état de paiement CNAS tel que <c>roGetBordereau</c> le rapporte : des valeurs séparées
/// par des points-virgules, les dates au format du bordereau, le montant nu. Un montant
/// strictement positif fait foi de paiement.
/// </summary>
public static class EtatBordereauCnas
{
    /// <summary>Libellés des dates dans l'ordre où elles figurent : bordereau, réception, traitement, paiement.</summary>
    public static readonly string[] EtiquettesDates = ["Bordereau", "Réception", "Traitement", "Paiement"];

    public static EtatCnas Analyser(string? corps)
    {
        // Null, empty or blank input gives Inconnu with no dates, no amount and no summary.
        if (string.IsNullOrWhiteSpace(corps))
            return new EtatCnas(VerdictPaiement.Inconnu, [], null, null);

        var dates = new List<string>();
        decimal? montant = null;

        foreach (var morceau in corps.Split(';'))
        {
            var element = morceau.Trim();
            // Doubled or trailing semicolons leave empty pieces, which are skipped.
            if (element.Length == 0) continue;

            // Une date porte des barres obliques ; le montant n'en porte pas.
            if (element.Contains('/'))
            {
                // Dates stay as raw text in their order of appearance; that position alone picks
                // their label in Resumer.
                dates.Add(element);
            }
            else if (decimal.TryParse(element, NumberStyles.Any, CultureInfo.InvariantCulture, out var somme))
            {
                // If several pieces parse as numbers, the last one wins. Pieces without a slash
                // that do not parse are dropped silently.
                montant = somme;
            }
        }

        // Trace: "1/2;0" gives one date and amount 0, so NonPaye; "12500.50" gives Paye; "abc"
        // gives neither, so Inconnu.
        var verdict = montant is > 0
            ? VerdictPaiement.Paye
            : dates.Count > 0 || montant.HasValue
                ? VerdictPaiement.NonPaye
                : VerdictPaiement.Inconnu;

        return new EtatCnas(verdict, dates, montant, Resumer(dates, montant));
    }

    /// <summary>Le détail lisible de l'état CNAS, ou <c>null</c> s'il n'en dit rien de plus que le verdict.</summary>
    public static string? Resumer(IReadOnlyList<string>? dates, decimal? montant)
    {
        var lignes = new List<string>();
        dates ??= Array.Empty<string>();
        for (var i = 0; i < dates.Count; i++)
        {
            // Dates past the fourth get a numbered label, so the fifth becomes "Date 5".
            var etiquette = i < EtiquettesDates.Length ? EtiquettesDates[i] : $"Date {i + 1}";
            lignes.Add($"{etiquette} {dates[i]}");
        }
        if (montant is { } somme)
            lignes.Add("Montant " + Formats.Dinars(somme));

        // Parts are joined with a middle dot; with nothing to report the result is null.
        return lignes.Count == 0 ? null : string.Join(" · ", lignes);
    }
}
