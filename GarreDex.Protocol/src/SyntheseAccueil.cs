/*
 * Draws short home-screen conclusions from summaries already read. They are a month-end projection
 * against the previous month, today's invoice count against the month's earlier days, and a
 * warning when the month was billed on reference tariffs marked very late. Construire calls the
 * three in that order and keeps only the non-null results. Each check returns null when its data
 * is missing, belongs to another month or day, or comes too early to judge; OuEnEstLeMois gives
 * the matching day-of-month caption.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GarreDex.Protocol.Presentation;

namespace GarreDex.Protocol;

/// <summary>
/// Les chiffres qu'il faudrait savoir additionner soi-même puis comparer à ceux d'hier :
/// ils sont là, et il manquait quelqu'un pour le dire.
/// </summary>
/// <remarks>
/// Calculées depuis des résumés déjà lus. Pures, donc testables.
/// </remarks>
public static class SyntheseAccueil
{
    /// <summary>Jours écoulés dans le mois avant d'en projeter la fin.</summary>
    public const int JoursAvantDeProjeter = 5;

    /// <summary>Avant, un jour en creux n'est encore qu'un matin sans passage.</summary>
    public const int JoursAvantDeJugerUneJournee = 5;

    /// <summary>Après cette heure-là, un chiffre bas est une journée finie, pas une journée qui commence.</summary>
    public const int HeureOuLaJourneeEstFaite = 17;

    /// <summary>Au-dessous de cet écart, en pourcentage, le mois reste au niveau du précédent.</summary>
    public const decimal EcartMoisNotable = 5m;

    /// <summary>Une journée notablement au-dessus ou au-dessous des jours d'avant.</summary>
    public const decimal EcartJourneeNotable = 30m;

    public static IReadOnlyList<Conclusion> Construire(
        ResumeJour? jour, ResumeMois? mois, EtatPoste? poste, DateTimeOffset maintenant)
    {
        var liste = new List<Conclusion>();
        // The order of the list is fixed here: the month projection, then the day, then the stale
        // tariffs.
        if (OuVaLeMois(mois, maintenant) is { } leMois) liste.Add(leMois);
        if (LaJourneeContreLOrdinaire(jour, mois, maintenant) is { } laJournee) liste.Add(laJournee);
        if (FactureSurDesTarifsPerimes(poste, mois) is { } perimee) liste.Add(perimee);
        return liste;
    }

    /// <summary>Où finira le mois en cours, au rythme des jours écoulés, comparé au précédent.</summary>
    public static Conclusion? OuVaLeMois(ResumeMois? mois, DateTimeOffset maintenant)
    {
        // With a previous-month total of zero the percentage would divide by zero, so no
        // comparison is made.
        if (mois is null || mois.TotalMoisPrecedent <= 0m)
            return null;

        var aujourdhui = DateOnly.FromDateTime(maintenant.Date);
        // Only the current calendar month, taken from maintenant's own date, is projected.
        if (mois.Annee != aujourdhui.Year || mois.Mois != aujourdhui.Month)
            return null;

        var jourDuMois = aujourdhui.Day;
        var jourEcoule = jourDuMois - 1;
        // Day − 1 must reach 5, so projections start on the 6th of the month.
        if (jourEcoule < JoursAvantDeProjeter)
            return null;
        if (mois.Total <= 0m)
            return null; // « au même rythme » d'un poste muet ne dit rien d'utile.

        var joursDansLeMois = DateTime.DaysInMonth(mois.Annee, mois.Mois);
        // Today counts as a full day in the rate. On day 10, with 200 000 so far in a 30-day
        // month, the projection is 200 000 / 10 × 30 = 600 000. Against 500 000 the month before,
        // ecart is +20 %; a gap under 5 % either way would read as the same level.
        var projection = mois.Total / jourDuMois * joursDansLeMois;
        var ecart = (projection - mois.TotalMoisPrecedent) / mois.TotalMoisPrecedent * 100m;
        // The first of the month minus one month, so January gives December of the previous year.
        var precedent = new DateOnly(mois.Annee, mois.Mois, 1).AddMonths(-1);
        var nomPrecedent = NomMois(precedent);
        var memeNiveau = Math.Abs(ecart) < EcartMoisNotable;
        var enHausse = ecart > 0m;

        // The accent colour and the extra caveat about unbilled days follow the direction of the
        // gap; the caveat is added only for a notable drop.
        return new Conclusion(
            Titre: memeNiveau
                ? "Le mois suit " + nomPrecedent
                : "Le mois finira plus " + (enHausse ? "haut" : "bas") + " " + Que(nomPrecedent),
            Constat: $"{Capitale(NomMois(aujourdhui))} a rapporté {Formats.DinarsRonds(mois.Total)} en {Presentation.Accord.Nom(jourDuMois, "jour", null)}. "
                + $"Au même rythme, le mois finira autour de {Formats.DinarsRonds(projection)}, "
                + $"contre {Formats.DinarsRonds(mois.TotalMoisPrecedent)} en {Formats.MoisLong($"{precedent.Year:D4}-{precedent.Month:D2}")} — "
                + (memeNiveau ? "soit le même niveau" : "soit " + Part(Math.Abs(ecart)) + " de " + (enHausse ? "plus" : "moins")) + ".",
            Recommandation: "C'est une projection sur le rythme des jours écoulés : elle se resserre à chaque journée facturée."
                + (enHausse || memeNiveau ? string.Empty : " Avant d'y voir un creux commercial : un jour où le poste n'a pas facturé compte ici comme un jour vide."),
            CleCouleur: enHausse ? "M3Primary" : memeNiveau ? "M3OnSurfaceVariant" : "M3Avertissement",
            CleIcone: "tendance");
    }

    /// <summary>Une journée comparée aux jours d'avant dans le mois.</summary>
    public static Conclusion? LaJourneeContreLOrdinaire(ResumeJour? jour, ResumeMois? mois, DateTimeOffset maintenant)
    {
        if (jour is null || mois is null)
            return null;

        var aujourdhui = DateOnly.FromDateTime(maintenant.Date);
        // Both summaries must describe today and today's month, otherwise the comparison would mix
        // periods.
        if (jour.Jour != aujourdhui)
            return null;
        if (mois.Annee != aujourdhui.Year || mois.Mois != aujourdhui.Month)
            return null;

        // Counts the days before today; from the 6th on there are at least 5 of them to average.
        var autres = aujourdhui.Day - 1;
        if (autres < JoursAvantDeJugerUneJournee)
            return null;

        // La journée faite est incluse dans le mois : on la retire pour comparer aux seuls jours d'avant.
        var factures = mois.NbFactures - jour.NbFactures;
        // With no invoices on earlier days there is no average to compare against, and the
        // division below would be by zero.
        if (factures <= 0)
            return null;

        // On day 11, with 120 invoices in the month and 4 today, 116 over 10 days is 11.6 a day.
        // ecart is then (4 − 11.6) / 11.6 × 100 ≈ −65.5 %, beyond the 30 % threshold.
        var habituel = (decimal)factures / autres;
        var ecart = ((decimal)jour.NbFactures - habituel) / habituel * 100m;
        if (Math.Abs(ecart) < EcartJourneeNotable)
            return null;

        var enCreux = ecart < 0m;
        // A low count is only called a slow day from 17:00 on, by maintenant's hour; a high count
        // is reported at any hour.
        if (enCreux && maintenant.Hour < HeureOuLaJourneeEstFaite)
            return null;

        return new Conclusion(
            Titre: enCreux ? "Journée creuse" : "Belle journée",
            Constat: $"{Presentation.Accord.Nom(jour.NbFactures, "facture", null)} aujourd'hui, contre {Formats.Nombre(habituel, 1)} en moyenne sur les {Presentation.Accord.Nom(autres, "jour", null)} d'avant.",
            Recommandation: enCreux
                ? "Avant d'y voir une baisse de fréquentation : vérifiez que le poste a bien facturé. Une ordonnance laissée en instance, non signée, ne compte pas ici."
                : null,
            CleCouleur: enCreux ? "M3Avertissement" : "M3Primary",
            CleIcone: "tendance");
    }

    /// <summary>
    /// Un mois encaissé alors que les tarifs ne sont plus les bons.
    /// </summary>
    public static Conclusion? FactureSurDesTarifsPerimes(EtatPoste? poste, ResumeMois? mois)
    {
        if (poste is null || mois is null || mois.Total <= 0m)
            return null;

        // Looks up the tariff list by its exact name with an ordinal comparison; only the first
        // match is considered.
        var tarifs = poste.Listes.FirstOrDefault(l => string.Equals(l.Nom, "Tarifs de référence", StringComparison.Ordinal));
        // Only the "tres-en-retard" verdict with a known age triggers the warning, on top of the
        // positive month total checked above.
        if (tarifs is null || tarifs.Verdict != "tres-en-retard" || tarifs.AgeJours is not { } age)
            return null;

        var detail = Presentation.Significations.Duree(age);

        return new Conclusion(
            Titre: "Ce mois a été facturé sur des tarifs périmés",
            Constat: $"{Formats.DinarsRonds(mois.Total)} facturés ce mois, alors que vos tarifs de "
                + $"référence datent de {detail}. Un tarif qui a baissé depuis se solde par un "
                + "rejet au bordereau, des semaines plus tard, l'argent déjà avancé.",
            Recommandation: "La mise à jour se fait depuis CHIFA, au poste : c'est le geste qui coûte "
                + "le moins cher de toute cette liste.",
            CleCouleur: "M3Error",
            CleIcone: "mises-a-jour");
    }

    /// <summary>Le jour en cours sur le mois, tel que l'affiche la synthèse — <c>null</c> si ce n'est pas celui en cours.</summary>
    public static string? OuEnEstLeMois(ResumeMois? mois, DateTimeOffset maintenant)
    {
        if (mois is null)
            return null;
        var aujourdhui = DateOnly.FromDateTime(maintenant.Date);
        // Any other month gives null rather than a misleading day count.
        if (mois.Annee != aujourdhui.Year || mois.Mois != aujourdhui.Month)
            return null;
        var joursDansLeMois = DateTime.DaysInMonth(mois.Annee, mois.Mois);
        return $"{Presentation.Accord.Nom(aujourdhui.Day, "jour", null)} sur {joursDansLeMois}";
    }

    /// <summary>
    /// Gives the month name in the Formats.Fr culture; where it opens a sentence it is passed through
    /// Capitale.
    /// </summary>
    private static string NomMois(DateOnly jour)
        => new DateTime(jour.Year, jour.Month, 1).ToString("MMMM", Formats.Fr);

    private static string Que(string nomMois) => Presentation.Elision.Que(nomMois);
    private static string De(string nomMois) => Presentation.Elision.De(nomMois);

    /// <summary>
    /// Upper-cases only the first character, using Formats.Fr rules; an empty string is returned
    /// unchanged.
    /// </summary>
    private static string Capitale(string texte)
        => texte.Length == 0 ? texte : char.ToUpper(texte[0], Formats.Fr) + texte[1..];

    /// <summary>Un pourcentage sans décimale : <c>12 %</c>.</summary>
    private static string Part(decimal pourcent) => Formats.Nombre(pourcent, 0) + " %";
}
