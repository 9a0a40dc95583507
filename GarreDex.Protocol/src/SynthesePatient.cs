/*
 * Derives two findings from a patient record: his usual interval between visits, with a warning
 * when his last visit is notably late, and a product found on at least half of his invoices.
 * Visits are counted two ways: Rythme uses distinct history dates from Passages, while
 * CeQuIlVientChercher counts distinct invoice numbers. Both soften their wording through
 * PeutEtreTronque when the history has reached 200 lines. Construire runs the rhythm check first
 * and gathers whatever is non-null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GarreDex.Protocol.Presentation;

namespace GarreDex.Protocol;

/// <summary>
/// Ce que la fiche d'un patient raconte de lui, avant qu'on ait appris à lire l'historique.
///
/// Aucun seuil statistique. « Il revient tous les 28 jours » et « il a dépassé son rythme »
/// sont les deux visages d'une même phrase. Le rythme médian et non la moyenne : une
/// absence prolongée fausserait la moyenne d'un patient par ailleurs régulier.
/// </summary>
public static class SynthesePatient
{
    /// <summary>
    /// Minimum number of distinct visits for either finding; three dates give two intervals.
    /// </summary>
    public const int PassagesMinimum = 3;
    /// <summary>
    /// Number of days beyond the median that a delay must also reach, so that a short rhythm is not
    /// flagged for a few days of lateness.
    /// </summary>
    public const int RetardJoursMinimum = 7;

    /// <summary>Un retard est notable à partir d'une fois et demie le rythme habituel.</summary>
    public static readonly decimal RetardNotable = 1.5m;

    /// <summary>Au-dessous de la moitié des passages, le produit n'est pas ce qu'il vient chercher.</summary>
    public static readonly decimal RaisonDominante = 50;

    /// <summary>
    /// Vrai si l'historique a atteint le nombre maximal de lignes lues : les passages les
    /// plus anciens peuvent alors manquer.
    /// </summary>
    public static bool PeutEtreTronque(FichePatient? fiche)
        => fiche is not null && fiche.Historique.Count >= PlafondsHistorique.LignesPatient;

    public static IReadOnlyList<Conclusion> Construire(FichePatient? fiche, DateOnly aujourdhui)
    {
        var resultat = new List<Conclusion>();
        if (fiche is null)
            return resultat;

        var rythme = Rythme(fiche, aujourdhui);
        if (rythme is not null)
            resultat.Add(rythme);

        var cherche = CeQuIlVientChercher(fiche);
        if (cherche is not null)
            resultat.Add(cherche);

        return resultat;
    }

    /// <summary>
    /// Les dates distinctes des lignes d'historique, les plus récentes d'abord : plusieurs
    /// lignes le même jour ne font qu'un passage.
    /// </summary>
    public static IReadOnlyList<DateOnly> Passages(FichePatient? fiche)
    {
        if (fiche is null)
            return Array.Empty<DateOnly>();

        var resultat = new List<DateOnly>();
        // Undated lines are skipped, and Distinct merges same-day lines before the descending
        // sort, so index 0 is the latest visit.
        resultat.AddRange(fiche.Historique.Where(l => l.Date is not null)
                          .Select(l => l.Date!.Value)
                          .Distinct()
                          .OrderByDescending(d => d));
        return resultat;
    }

    /// <summary>
    /// L'écart médian entre ses passages, et s'il a dépassé ce rythme : un dernier passage
    /// plus ancien qu'une fois et demie l'écart médian, et d'au moins sept jours de plus.
    /// </summary>
    public static Conclusion? Rythme(FichePatient? fiche, DateOnly aujourdhui)
    {
        if (fiche is null)
            return null;

        var passages = Passages(fiche);
        if (passages.Count < PassagesMinimum)
            return null;

        var ecarts = new List<int>();
        // The dates are distinct and sorted newest first, so each gap is the number of days
        // between a visit and the one before it.
        for (var i = 0; i + 1 < passages.Count; i++)
        {
            var jours = passages[i].DayNumber - passages[i + 1].DayNumber;
            if (jours > 0)
                ecarts.Add(jours);
        }
        if (ecarts.Count == 0)
            return null;

        ecarts.Sort();
        // Count / 2 picks the middle of an odd-length list and the upper middle of an even-length
        // one. Example: gaps of 20, 28, 30 and 60 give index 2, so mediane is 30, and the long
        // 60-day absence does not move it.
        var mediane = ecarts[ecarts.Count / 2];
        if (mediane <= 0)
            return null;

        var dernier = passages[0];
        var retard = aujourdhui.DayNumber - dernier.DayNumber;
        // A last visit dated after aujourdhui gives a negative delay and no finding.
        if (retard < 0)
            return null;

        var nombre = passages.Count;
        var detailRythme = PeutEtreTronque(fiche)
            ? $"ses {nombre} derniers passages"
            : $"ses {nombre} passages";
        var detail = $"Sur {detailRythme}, du {Formats.Jour(passages[passages.Count - 1])} "
                   + $"au {Formats.Jour(dernier)}, "
                   + $"il revient le plus souvent tous les {mediane} jours. "
                   + $"Son dernier passage remonte à {Accord.Nom(retard, "jour")}.";

        // Being late needs both conditions. Example: mediane 28 and retard 42 give 42 >= 42 and 14
        // >= 7, so the patient is flagged. Mediane 10 and retard 15 reach 1.5 times the rhythm but
        // only 5 days over, so the regular sentence is returned.
        if (!(retard >= mediane * RetardNotable && retard - mediane >= RetardJoursMinimum))
        {
            return new Conclusion($"Il revient tous les {mediane} jours", detail,
                null,
                "M3Primary",
                "renouvellements");
        }

        var telephone = fiche.Telephone;
        // The advice changes only with whether a phone number is recorded.
        var glose = !string.IsNullOrEmpty(telephone)
            ? "Son numéro est sur cette fiche."
            : "Aucun numéro n'est enregistré pour lui : c'est le moment de le demander.";

        return new Conclusion("Il a dépassé son rythme", detail,
            "Un patient qui ne repasse pas à son rythme a changé d'officine, ou a "
            + "arrêté son traitement. " + glose,
            "M3Avertissement",
            "pas-revenu");
    }

    /// <summary>
    /// Le produit qu'il vient chercher : celui qui figure sur au moins la moitié de ses
    /// passages, regroupé par code CNAS, ou par désignation faute de code.
    /// </summary>
    public static Conclusion? CeQuIlVientChercher(FichePatient? fiche)
    {
        if (fiche is null)
            return null;

        // History lines without an invoice number are ignored. Here each distinct NumFact counts
        // as one visit, unlike the date-based count of Passages.
        var avecFacture = fiche.Historique
            .Where(l => !string.IsNullOrWhiteSpace(l.NumFact))
            .ToList();

        var passages = avecFacture.Select(l => l.NumFact).Distinct().Count();
        if (passages < PassagesMinimum)
            return null;

        // Lines are grouped by CNAS code, or by designation when the code is blank, using ordinal
        // comparison. Each group counts the distinct invoices it appears on and takes the
        // designation of its first line. The ordering is stable, so among tied groups the first
        // one met wins.
        var meilleur = avecFacture
            .GroupBy(l => string.IsNullOrWhiteSpace(l.CodeCnas) ? l.Designation : l.CodeCnas,
                     StringComparer.Ordinal)
            .Select(g => new
            {
                Designation = g.First().Designation,
                Passages = g.Select(l => l.NumFact).Distinct().Count(),
            })
            .OrderByDescending(x => x.Passages)
            .First();

        // Example: a product on 3 of 5 invoices gives 60 and is kept; one on 2 of 5 gives 40,
        // below 50, so no finding is made.
        if ((decimal)meilleur.Passages / passages * 100m < RaisonDominante)
            return null;

        var quelDenombrement = PeutEtreTronque(fiche) ? "derniers passages" : "passages";

        var titre = "C'est pour cela qu'il vient";
        var detail = $"{meilleur.Designation} figure sur {meilleur.Passages} de ses {passages} {quelDenombrement}.";
        return new Conclusion(titre, detail,
            "C'est le produit à ne pas manquer quand il entre : son absence le renvoie "
            + "chez le confrère, et le reste de l'ordonnance part avec lui.",
            "M3Primary",
            "rupture");
    }
}
