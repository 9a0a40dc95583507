/*
 * Builds short findings from an invoice journal: invoices at least 60 days old with no batch
 * number, a list that carries a single insured number, the span and totals of a longer list, and
 * one invoice holding at least half of the Du total. Each check is a public static method that
 * takes the journal and returns a Conclusion, or null when its condition is not met. Construire
 * runs them in a fixed order and keeps the non-null results. No state is shared; the journal's
 * Tronquee flag adds a caveat text through Plafond.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GarreDex.Protocol.Presentation;

namespace GarreDex.Protocol;

/// <summary>
/// Ce qu'une liste d'ordonnances raconte de la situation, avant qu'on ait appris à lire
/// une liste de factures.
///
/// Aucun seuil statistique, aucun test : ces chiffres se comptent exactement sur le
/// tableau qu'ils surmontent.
/// </summary>
public static class SyntheseOrdonnances
{
    /// <summary>
    /// Minimum invoice count for CeQueCouvreLaListe; with three invoices or fewer no period summary
    /// is made.
    /// </summary>
    public const int ListeQuiMeriteUnResume = 4;
    /// <summary>
    /// Age in days, from the invoice date to aujourdhui, at which an invoice with no batch number
    /// is reported; exactly 60 days already counts.
    /// </summary>
    public const int JoursSansBordereauInquietants = 60;
    /// <summary>
    /// Percentage of the list's Du total that one invoice must reach, inclusively, to be reported
    /// by UneOrdonnanceEcraseLeReste.
    /// </summary>
    public static readonly decimal PartEcrasante = 50;

    /// <summary>
    /// A null journal yields an empty list rather than null. Findings keep the order the checks run
    /// in, with unbatched invoices first.
    /// </summary>
    public static IReadOnlyList<Conclusion> Construire(JournalFactures? journal, DateOnly aujourdhui)
    {
        var resultat = new List<Conclusion>();
        if (journal is null)
            return resultat;

        var horsBordereau = JamaisMisesSurUnBordereau(journal, aujourdhui);
        if (horsBordereau is not null)
            resultat.Add(horsBordereau);

        // The period summary is tried only when the single-family finding is absent, since that
        // finding already gives the start date and both totals.
        var famille = UneSeuleFamille(journal);
        if (famille is not null)
            resultat.Add(famille);
        else
        {
            var periode = CeQueCouvreLaListe(journal);
            if (periode is not null)
                resultat.Add(periode);
        }

        var concentree = UneOrdonnanceEcraseLeReste(journal);
        if (concentree is not null)
            resultat.Add(concentree);

        return resultat;
    }

    /// <summary>
    /// À partir de 4 ordonnances, la période qu'elles couvrent, ce qu'elles portent à la
    /// charge de la CNAS et ce qui a été payé au comptoir.
    /// </summary>
    public static Conclusion? CeQueCouvreLaListe(JournalFactures? journal)
    {
        var factures = journal?.Factures;
        if (factures is null || factures.Count <= 0)
            return null;
        // Lists of one to three invoices stop here; the check above only catches a null or empty
        // list.
        if (factures.Count < ListeQuiMeriteUnResume)
            return null;

        // Undated invoices are left out of the span but are still counted in the title and in both
        // totals.
        var dates = factures
            .Where(f => f.DateFact is not null)
            .Select(f => f.DateFact!.Value)
            .ToList();
        if (dates.Count < 2)
            return null;

        var premiere = dates.Min();
        var derniere = dates.Max();
        var jours = derniere.DayNumber - premiere.DayNumber;
        // A zero-day span, with all dated invoices on one day, gives no finding. Example: dates on
        // day 100 and day 130 give jours = 30.
        if (jours <= 0)
            return null;

        var totalDu = factures.Sum(f => f.Du);
        var totalComptoir = factures.Sum(f => f.TicketModerateur);

        var titre = $"Ces {factures.Count} ordonnances couvrent {Significations.Duree(jours)}";
        var detail = $"Du {Formats.Jour(premiere)} au {Formats.Jour(derniere)}. Elles portent "
                   + $"{Formats.DinarsRonds(totalDu)} à la charge de la CNAS et "
                   + $"{Formats.DinarsRonds(totalComptoir)} payés au comptoir.";

        // The third argument is the truncation caveat from Plafond, which is null when the list is
        // complete.
        return new Conclusion(titre, detail,
            Plafond(journal!),
            "M3OnSurfaceVariant",
            "ordonnances");
    }

    /// <summary>
    /// Toutes les ordonnances portent le même numéro d'assuré. Le détail cite l'assuré, ou
    /// le nombre de bénéficiaires de la famille quand il y en a plusieurs.
    /// </summary>
    public static Conclusion? UneSeuleFamille(JournalFactures? journal)
    {
        var archives = journal?.Factures;
        if (archives is null || archives.Count <= 1)
            return null;

        // The first invoice's insured number is the reference. If it is null or empty, no family
        // finding is made.
        var premier = archives[0];
        var nss = premier.NumAssure;
        if (string.IsNullOrEmpty(nss))
            return null;
        // The comparison is ordinal, so numbers that differ in case or spacing count as different
        // families.
        if (archives.Any(f => !string.Equals(f.NumAssure, nss, System.StringComparison.Ordinal)))
            return null;
        // Distinct non-empty RangAd values count the beneficiaries. More than one switches the
        // sentence from naming the insured to counting the family members.
        var personnes = archives
            .Select(f => f.RangAd)
            .Where(r => !string.IsNullOrEmpty(r))
            .Distinct(StringComparer.Ordinal)
            .Count();
        var totalDu = archives.Sum(f => f.Du);
        var totalComptoir = archives.Sum(f => f.TicketModerateur);
        var dates = archives
            .Where(f => f.DateFact is not null)
            .Select(f => f.DateFact!.Value)
            .ToList();
        // With no dated invoice, the start-date clause is dropped from the detail.
        var depuis = dates.Count > 0
            ? $" Depuis le {Formats.Jour(dates.Min())},"
            : string.Empty;

        var qui = personnes > 1
            ? $"{personnes} bénéficiaires de la famille {nss} y sont servis."
            : $"Toutes portent l'assuré {nss}.";
        return new Conclusion($"{archives.Count} ordonnances, une seule famille",
            $"{qui}{depuis} elles portent {Formats.DinarsRonds(totalDu)} à la charge de la "
            + $"CNAS et {Formats.DinarsRonds(totalComptoir)} payés au comptoir.",
            Plafond(journal!),
            "M3OnSurfaceVariant",
            "patients");
    }

    /// <summary>
    /// Des ordonnances sur aucun bordereau, et trop vieilles (60 jours ou plus) pour être
    /// le retard d'un bordereau qui n'a pas encore paru.
    /// </summary>
    public static Conclusion? JamaisMisesSurUnBordereau(
        JournalFactures? journal,
        DateOnly aujourdhui)
    {
        var factures = journal?.Factures;
        if (factures is null || factures.Count <= 0)
            return null;

        // An invoice qualifies only if its NumBord is null or empty and it has a date at least 60
        // days before aujourdhui; undated invoices never qualify. Example: an invoice dated 75
        // days ago qualifies, and one dated 59 days ago does not.
        var horsBordereau = factures
            .Where(f => string.IsNullOrEmpty(f.NumBord))
            .Where(f => f.DateFact is { } d && aujourdhui.DayNumber - d.DayNumber >= JoursSansBordereauInquietants)
            .ToList();
        if (horsBordereau.Count == 0)
            return null;

        var totalDu = horsBordereau.Sum(f => f.Du);
        // Every kept invoice has a date, so Value is read safely; age is the number of days since
        // the oldest one.
        var plusAncienne = horsBordereau.Min(f => f.DateFact!.Value);
        var age = aujourdhui.DayNumber - plusAncienne.DayNumber;

        var compte = horsBordereau.Count == 1
            ? $"Une ordonnance de cette liste n'est sur aucun bordereau"
            : $"{horsBordereau.Count} ordonnances de cette liste ne sont sur aucun bordereau";

        var titre = "Jamais présentées au paiement";
        var detail =
            $"{compte}, la plus ancienne du {Formats.Jour(plusAncienne)} — il y a "
            + $"{Significations.Duree(age)}. Elles portent {Formats.DinarsRonds(totalDu)} à la "
            + "charge de la CNAS. Une ordonnance hors bordereau n'est pas rejetée : elle n'est "
            + "jamais vue.";

        // Numeros appends the invoice numbers when there are ten or fewer; otherwise it appends a
        // pointer to the cards.
        return new Conclusion(titre, detail,
            "À rattacher à un bordereau depuis CHIFA, au poste. " + Numeros(horsBordereau),
            "M3Error",
            "du");
    }

    /// <summary>
    /// Une ordonnance qui porte à elle seule au moins la moitié de ce que la liste met à la
    /// charge de la CNAS. Il en faut au moins trois : à deux, la phrase n'apprendrait rien
    /// de plus que la liste elle-même.
    /// </summary>
    public static Conclusion? UneOrdonnanceEcraseLeReste(JournalFactures? journal)
    {
        var factures = journal?.Factures;
        // At least three invoices are required, matching the summary's rule that with two the
        // sentence would add nothing.
        if (factures is null || factures.Count <= 2)
            return null;

        var total = factures.Sum(f => f.Du);
        // A zero or negative total stops here, which also keeps the percentage below from dividing
        // by zero.
        if (total <= 0)
            return null;

        // Among invoices that tie for the largest Du, MaxBy returns the first one.
        var plus = factures.MaxBy(f => f.Du);
        if (plus is null || plus.Du <= 0)
            return null;

        // Example: Du values 600, 200 and 200 give a total of 1000 and a part of 60, which reaches
        // the 50 threshold.
        var part = plus.Du / total * 100m;
        if (part < PartEcrasante)
            return null;

        // Continuing the example, reste 400 over autres 2 gives moyenne 200. With three or more
        // invoices, autres is at least 2.
        var reste = total - plus.Du;
        var autres = factures.Count - 1;
        var moyenne = autres > 0 ? reste / autres : 0m;

        var nom = string.IsNullOrEmpty(plus.Beneficiaire) ? ""
            : $" ({plus.Beneficiaire})";

        var titre = "Une seule ordonnance fait " + Part(part) + " du total";
        var detail =
            $"La n° {plus.NumFact}{nom} porte {Formats.DinarsRonds(plus.Du)} à elle "
            + $"seule, sur les {Formats.DinarsRonds(total)} de cette liste. Sans elle, les "
            + $"{autres} autres font {Formats.DinarsRonds(reste)}, soit "
            + $"{Formats.DinarsRonds(moyenne)} en moyenne.";

        return new Conclusion(titre, detail,
            "Une seule ligne peut coûter autant qu'un mois d'ordonnances : le total d'une "
            + "liste ne dit pas l'activité ordinaire de l'officine.",
            "M3OnSurfaceVariant", "concentration");
    }

    /// <summary>
    /// Returns the caveat only when the journal is marked as truncated, and null otherwise.
    /// </summary>
    private static string? Plafond(JournalFactures journal)
        => !journal.Tronquee
            ? null
            : "La liste est coupée : ces chiffres sont ceux des ordonnances affichées, pas de "
              + "toute la base. Précisez la recherche pour voir le reste.";

    private static string Part(decimal pourcent)
        => Formats.Nombre(pourcent, 0) + " %";

    private static string Numeros(IReadOnlyList<FactureResume> factures)
    {
        // Ten numbers or fewer are joined after "N°"; a longer list gets a sentence pointing to
        // the cards instead.
        if (factures.Count <= 10)
            return "N° " + string.Join(", ", factures.Select(f => f.NumFact)) + ".";
        return "Leurs numéros sont sur les cartes ci-dessous.";
    }
}
