/*
 * Turns readings already gathered on the workstation into Alerte records, one static builder per
 * condition, and sorts them for display with Ordonner. Each builder returns null, or yields
 * nothing, when its condition is not met. Every alert carries a Cle made of its genre plus
 * whatever tells one occurrence from the next: a list name and verdict, an ISO week, an invoice or
 * batch number, a threshold reached, or a date. The builders share only the culture and threshold
 * arrays declared at the top, and none keeps state between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GarreDex.Protocol;

/// <summary>
/// Les conditions qui méritent d'être dites au pharmacien, indépendamment de l'interface.
/// </summary>
/// <remarks>
/// <para>
/// Le relais prépare ses alertes, mais le relais est joignable dans
/// l'état qu'il veut. Un poste qui tombe et se rallume sans connexion doit
/// dire ce qui ne va pas sans demander à personne.
/// </para>
/// <para>
/// Tout est calculé depuis les lectures que SelvaZo sait déjà faire. Rien
/// ne part sur le réseau ici.
/// </para>
/// </remarks>
public static class ReglesAlertes
{
    /// <summary>
    /// Cached fr-DZ culture, used by Dinars so that amounts get that culture's digit grouping and
    /// decimal separator.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Fr
        = System.Globalization.CultureInfo.GetCultureInfo("fr-DZ");

    /// <summary>Paliers, en jours, où une créance est signalée.</summary>
    public static readonly int[] PaliersCreance = { 90, 180, 365 };
    /// <summary>
    /// Paliers, en jours, où l'âge de la dernière sauvegarde de l'annuaire est signalé.
    /// </summary>
    public static readonly int[] PaliersSauvegardeAnnuaire = { 90, 180, 365 };

    /// <summary>
    /// Une liste CHIFA dont la mise à jour a pris du retard.
    /// </summary>
    public static IEnumerable<Alerte> ChifaPerime(
        IEnumerable<FraicheurListe> listes, DateTimeOffset maintenant)
    {
        // ChifaPerime is an iterator, so this null check runs when enumeration starts, not when
        // the method is called.
        ArgumentNullException.ThrowIfNull(listes);

        foreach (var liste in listes)
        {
            // Up-to-date lists and lists in an unknown state produce no alert; every other verdict
            // does.
            if (liste.Verdict is "a-jour" or "inconnue")
                continue;

            // Only "tres-en-retard" is critical; any other late verdict is reported as attention.
            var critique = liste.Verdict == "tres-en-retard";

            // The verdict is part of the key, so a list that goes from late to very late gets a
            // new key instead of reusing the earlier one. The title shows the day count only when
            // the alert is critical and the age is known; the detail falls back to an undated
            // sentence when AgeJours is null.
            yield return new Alerte(
                Cle: $"chifa-perime:{liste.Nom}:{liste.Verdict}",
                Type: "chifa-perime",
                Gravite: critique ? "critique" : "attention",
                Titre: critique && liste.AgeJours is { } age
                    ? $"{liste.Nom} : {Presentation.Accord.Nom(age, "jour", null)} de retard"
                    : $"{liste.Nom} à mettre à jour",
                Detail: (liste.AgeJours is { } jours
                        ? $"La dernière mise à jour remonte au {DateLisible(liste.Date)}, il y a {Presentation.Accord.Nom(jours, "jour", null)}. "
                        : "La dernière mise à jour de cette liste n'est pas datée. ")
                    + $"Facturer sur une liste périmée se paie en rejets.",
                SurvenueLe: maintenant);
        }
    }

    /// <summary>
    /// Des droits Chifa qui arrivent à expiration sur les assurés du patelin.
    /// </summary>
    /// <remarks>
    /// C'est ce qui remplit la salle d'attente un matin : un chronique dont
    /// l'attestation a expiré repasse au comptoir pour un trajet, pas pour sa
    /// boîte. Le pharmacien peut le prévenir de ses droits avant qu'il ne se
    /// déplace.
    /// </remarks>
    public static Alerte? DroitsQuiExpirent(int nombre, int fenetreJours, DateOnly aujourdhui, DateTimeOffset maintenant)
    {
        // A count of zero or less means there is nothing to announce.
        if (nombre <= 0)
            return null;

        // The key is per ISO week, so repeated calls within one week give the same key whatever
        // the count.
        var semaine = System.Globalization.ISOWeek.GetWeekOfYear(
            aujourdhui.ToDateTime(TimeOnly.MinValue));
        // ISOWeek.GetYear is used, not the calendar year: 30 December 2024 falls in ISO week 1 of
        // 2025 and gives "droits-expirent:2025-S01" rather than a key that points back to week 1
        // of 2024.
        var annee = System.Globalization.ISOWeek.GetYear(
            aujourdhui.ToDateTime(TimeOnly.MinValue));

        // The singular or plural wording is chosen on nombre == 1; fenetreJours is printed as
        // given and is not checked.
        return new Alerte(
            Cle: $"droits-expirent:{annee}-S{semaine:00}",
            Type: "droits-expirent",
            Gravite: "attention",
            Titre: nombre == 1
                ? "1 assuré perd ses droits bientôt"
                : $"{nombre} assurés perdent leurs droits bientôt",
            Detail: (nombre == 1
                    ? $"Une attestation arrive à échéance dans les {fenetreJours} prochains jours."
                    : $"{nombre} attestations arrivent à échéance dans les " + $"{fenetreJours} " + $"prochains jours.")
                + " Un chronique prévenu renouvelle ses droits avant de se présenter au comptoir.",
            SurvenueLe: maintenant);
    }

    /// <summary>
    /// L'avis du contrôle médical sur une facture en instance.
    /// </summary>
    public static Alerte? AvisControleMedical(string? numFact, DecisionCm decision, DateOnly? dateCm, DateTimeOffset maintenant)
    {
        if (string.IsNullOrWhiteSpace(numFact))
            return null; // Pas de facture de référence, pas d'alerte : ce serait muet.

        // Only decisions that DecisionControleMedical counts as a reply produce an alert; the
        // severity and the label also come from that class.
        if (!DecisionControleMedical.EstUneReponse(decision))
            return null;

        var libelle = DecisionControleMedical.Libelle(decision);

        // The key pairs the invoice with the decision, so a different later decision on the same
        // invoice gets its own key. A convocation gets a fixed title, other decisions use the
        // lowercased label, and the decision date is appended only when it is known.
        return new Alerte(
            Cle: $"avis-cm:{numFact}:{decision}",
            Type: "avis-cm",
            Gravite: DecisionControleMedical.Gravite(decision),
            Titre: decision == DecisionCm.Convocation
                ? "Le contrôle médical convoque un assuré"
                : $"Contrôle médical : {libelle.ToLowerInvariant()}",
            Detail: $"Facture {numFact} — {libelle}{(dateCm is { } d ? ", décision du " + Presentation.Formats.Jour(d) + "." : ".")}",
            SurvenueLe: maintenant,
            Argument: numFact);
    }

    /// <summary>Des factures sont parties au contrôle médical et n'en sont pas revenues.</summary>
    public static Alerte? DemandesCmSansReponse(int nombre, int? plusAncienneJours, DateOnly aujourdhui, DateTimeOffset maintenant)
    {
        // Same weekly key scheme as DroitsQuiExpirent: one key per ISO week and ISO year.
        if (nombre <= 0)
            return null;

        var semaine = System.Globalization.ISOWeek.GetWeekOfYear(
            aujourdhui.ToDateTime(TimeOnly.MinValue));
        var annee = System.Globalization.ISOWeek.GetYear(
            aujourdhui.ToDateTime(TimeOnly.MinValue));

        // This text is appended directly after the count sentence, with no separator added here,
        // so any spacing has to come from AncienneteEnAttente.
        var anciennete = Presentation.TextesControleMedical.AncienneteEnAttente(plusAncienneJours);

        return new Alerte(
            Cle: $"cm-sans-reponse:{annee}-S{semaine:00}",
            Type: "cm-sans-reponse",
            Gravite: "info",
            Titre: nombre == 1
                ? "Une demande de contrôle médical sans réponse"
                : $"{nombre} demandes de contrôle médical sans réponse",
            Detail: (nombre == 1
                    ? "Une facture attend encore l'avis du contrôle médical."
                    : $"{nombre} factures attendent encore l'avis du contrôle médical.")
                + anciennete,
            SurvenueLe: maintenant);
    }

    /// <summary>
    /// Un bordereau vient d'être payé : l'argent est arrivé sur le compte.
    /// </summary>
    public static Alerte BordereauPaye(string numBord, decimal montant, DateTimeOffset maintenant)
        => new(
            Cle: "bordereau-paye:" + numBord,
            Type: "bordereau-paye",
            Gravite: "info",
            Titre: "Un bordereau a été payé",
            Detail: $"Bordereau {numBord} : la CNAS annonce un virement de {Dinars(montant)}.",
            SurvenueLe: maintenant,
            Argument: numBord);

    /// <summary>
    /// L'impayé d'un bordereau : à chaque palier qu'il franchit, une nouvelle
    /// alerte s'ajoute aux précédentes.
    /// </summary>
    public static Alerte? CreanceAgee(string numBord, int? ageJours, decimal montant, DateTimeOffset maintenant)
    {
        // An unknown age gives no alert.
        if (ageJours is not { } age)
            return null;

        // Keeps the highest threshold the age has reached. DefaultIfEmpty(0) turns the below-90
        // case into 0, where Max on an empty sequence would throw. Age 200 gives 180, age 400
        // gives 365, and age 89 or a negative age gives 0.
        var palier = PaliersCreance.Where(p => age >= p).DefaultIfEmpty(0).Max();
        if (palier == 0)
            return null;

        // The threshold is part of the key, so each crossing (":90", ":180", ":365") is a separate
        // alert for the same batch. From 180 days on the alert is critical.
        return new Alerte(
            Cle: $"creance-agee:{numBord}:{palier}",
            Type: "creance-agee",
            Gravite: palier >= 180 ? "critique" : "attention",
            Titre: $"Un bordereau impayé dépasse {palier} jours",
            Detail: $"Bordereau {numBord} : {Dinars(montant)} non payés selon la CNAS, "
                + $"{Presentation.Accord.Nom(age, "jour", null)} après la dernière facture.",
            SurvenueLe: maintenant,
            Argument: numBord);
    }

    /// <summary>
    /// La base CHIFA est joignable depuis tout le réseau, sans mot de passe.
    /// </summary>
    public static Alerte? BaseOuverte(OuvertureBase ouverture, string ligne, DateTimeOffset maintenant)
    {
        // Any other OuvertureBase value gives nothing.
        if (ouverture != OuvertureBase.OuverteAuReseau)
            return null;

        // The key interpolates the enum constant, so it is the same string on every call whatever
        // ligne holds. The configuration line is trimmed and quoted in the detail only when it is
        // not blank.
        return new Alerte(
            Cle: $"base-ouverte:{OuvertureBase.OuverteAuReseau}",
            Type: "base-ouverte",
            Gravite: "critique",
            Titre: "Votre base CHIFA est ouverte sans mot de passe",
            Detail: "Le fichier pg_hba.conf de CHIFA accepte les connexions de tout le "
                + "réseau sans aucune authentification"
                + (string.IsNullOrWhiteSpace(ligne) ? "" : " (« " + ligne.Trim() + " »)")
                + ". Les dossiers de vos patients sont lisibles par n'importe quel appareil "
                + "du réseau. Demandez à votre installateur de restreindre cet accès.",
            SurvenueLe: maintenant);
    }

    /// <summary>
    /// Des numéros de téléphone saisis sur un poste dont l'annuaire n'est pas sauvegardé.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Elle ne dit rien quand aucun numéro n'a été saisi (<c>numeros</c> = 0).
    /// </para>
    /// <para>
    /// Sans aucune sauvegarde, la clé tourne chaque mois. Sinon, elle porte le palier franchi et
    /// la date de la dernière sauvegarde, non le compteur.
    /// </para>
    /// </remarks>
    public static Alerte? AnnuaireNonSauvegarde(
        int numeros, DateOnly? derniereSauvegarde, DateOnly aujourdhui, DateTimeOffset maintenant)
    {
        // If no number has been entered, nothing is at risk, whether or not a backup exists.
        if (numeros <= 0)
            return null;

        var compte = numeros == 1 ? "1 numéro saisi" : $"{numeros} numéros saisis";

        // With no backup at all there is always an alert. Its key carries the current year and
        // month, formatted invariantly (for example "…:jamais:2024-05"), so the key changes on the
        // first of each month.
        if (derniereSauvegarde is not { } date)
            return new Alerte(
                Cle: "annuaire-non-sauvegarde:jamais:"
                     + FormattableString.Invariant($"{aujourdhui:yyyy-MM}"),
                Type: "annuaire-non-sauvegarde",
                Gravite: "attention",
                Titre: "Votre annuaire de téléphones n'est pas sauvegardé",
                Detail: compte + " sur ce poste, et aucune sauvegarde. Rien ne les sauvegarde "
                    + "à votre place : si ce poste est réinstallé, ils sont perdus. Ouvrez la "
                    + "page du poste pour en enregistrer une sur une clé USB.",
                SurvenueLe: maintenant);

        // The age is counted in whole days from DayNumber. A backup on 1 January 2024 with today
        // on 1 July 2024 gives 182 days, threshold 180, critical. A backup dated after today gives
        // a negative age and no alert.
        var age = aujourdhui.DayNumber - date.DayNumber;
        var palier = PaliersSauvegardeAnnuaire.Where(p => age >= p).DefaultIfEmpty(0).Max();
        if (palier == 0)
            return null;

        // The key carries the threshold and the backup date, so a new backup or a newly crossed
        // threshold changes it, while more numbers entered do not.
        return new Alerte(
            Cle: FormattableString.Invariant($"annuaire-non-sauvegarde:{palier}:{date:yyyyMMdd}"),
            Type: "annuaire-non-sauvegarde",
            Gravite: palier >= 180 ? "critique" : "attention",
            Titre: $"Annuaire non sauvegardé depuis {palier} jours",
            Detail: $"{compte} sur ce poste. La dernière sauvegarde date du "
                + $"{Presentation.Formats.Jour(date)}, il y a {Presentation.Accord.Nom(age, "jour", null)} — tout "
                + "ce qui a été saisi depuis n'existe qu'ici.",
            SurvenueLe: maintenant);
    }

    /// <summary>
    /// Une rupture signalée il y a plusieurs jours, et qui n'est jamais partie à la CNAS.
    /// </summary>
    public static Alerte? RuptureNonTransmise(string codeMedic, DateOnly signaleLe, int joursDepuis, DateTimeOffset maintenant)
    {
        // A blank medicine code leaves nothing to name, so there is no alert.
        if (string.IsNullOrWhiteSpace(codeMedic))
            return null;

        // Signals less than two days old are left alone; from the second day on they are reported.
        if (joursDepuis < 2)
            return null;

        // The key combines the code and the signal date, so the same medicine signalled on another
        // day gets a separate key.
        return new Alerte(
            Cle: FormattableString.Invariant($"rupture-non-transmise:{codeMedic}:{signaleLe:yyyyMMdd}"),
            Type: "rupture-non-transmise",
            Gravite: "attention",
            Titre: "Une rupture signalée n'est pas partie à la CNAS",
            Detail: $"Le signalement du médicament {codeMedic}, saisi le {Presentation.Formats.Jour(signaleLe)}, "
                + $"n'est toujours pas transmis après {Presentation.Accord.Nom(joursDepuis, "jour", null)}.",
            SurvenueLe: maintenant,
            Argument: codeMedic);
    }

    /// <summary>
    /// A null date is rendered as readable text, so the sentence has no gap in it.
    /// </summary>
    private static string DateLisible(DateOnly? date) => date is { } d
        ? Presentation.Formats.Jour(d)
        : "une date inconnue";

    /// <summary>
    /// Two decimals with group separators in fr-DZ, followed by " DA".
    /// </summary>
    private static string Dinars(decimal montant) => montant.ToString("N2", Fr) + " DA";

    /// <summary>Ordre de lecture : le plus grave d'abord, le plus récent au sein d'une même gravité.</summary>
    public static IReadOnlyList<Alerte> Ordonner(IEnumerable<Alerte> alertes)
    {
        ArgumentNullException.ThrowIfNull(alertes);

        // Sorts by ascending Gravites.Rang, then by newest SurvenueLe. The ordinal key comparison
        // breaks any remaining ties, so equal alerts always come out in the same order. ToList
        // materializes the result, so the input is enumerated once, here.
        return alertes
            .OrderBy(a => Gravites.Rang(a.Gravite))
            .ThenByDescending(a => a.SurvenueLe)
            .ThenBy(a => a.Cle, StringComparer.Ordinal)
            .ToList();
    }
}
