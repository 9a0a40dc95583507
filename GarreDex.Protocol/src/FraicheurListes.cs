/*
 * Rates how current each reference list held by the pharmacy is, by counting the days since its
 * last known date against two thresholds set per list. Evaluer turns one descriptor and one date
 * into a FraicheurListe with a verdict string. Pire folds a set of these results into the single
 * worst verdict. The descriptor table fixes which lists are tracked and how long each may age.
 */
using System;
using System.Collections.Generic;

namespace GarreDex.Protocol;

/// <summary>
/// Fraîcheur des listes de référence de l'officine : chaque liste est jugée à jour, en
/// retard ou très en retard d'après l'âge de sa dernière date connue.
/// </summary>
public static class FraicheurListes
{
    /// <summary>
    /// Verdicts are plain strings compared with ==, so callers must use these constants rather than
    /// their own spelling.
    /// </summary>
    public const string AJour = "a-jour";
    public const string EnRetard = "en-retard";
    public const string TresEnRetard = "tres-en-retard";
    /// <summary>
    /// Only Evaluer produces Inconnue, for a missing date. Pire treats it like a current list, so a
    /// set holding nothing but unknown dates still comes out as AJour.
    /// </summary>
    public const string Inconnue = "inconnue";

    /// <summary>
    /// Une liste et les seuils d'âge (en jours) au-delà desquels elle est jugée en retard
    /// puis très en retard. Le pire des descripteurs commande le verdict global.
    /// </summary>
    public sealed record Descripteur(
        string Colonne,
        string Nom,
        int JoursEnRetard,
        int JoursTresEnRetard);

    /// <summary>
    /// Les listes suivies et leurs seuils.
    /// </summary>
    public static readonly IReadOnlyList<Descripteur> Descripteurs =
    [
        new Descripteur("date_medicament", Noms.Catalogue, JoursEnRetard: 30, JoursTresEnRetard: 90),
        new Descripteur("date_tarif", Noms.Tarifs, JoursEnRetard: 90, JoursTresEnRetard: 365),
        new Descripteur("date_liste_noire", Noms.ListeNoire, JoursEnRetard: 7, JoursTresEnRetard: 30),
        new Descripteur("date_liste_mc", Noms.ControleMedical, JoursEnRetard: 7, JoursTresEnRetard: 30),
        new Descripteur("date_mut_radie", Noms.MutualistesRadies, JoursEnRetard: 30, JoursTresEnRetard: 90),
        new Descripteur("date_specialite", Noms.Specialites, JoursEnRetard: 180, JoursTresEnRetard: 730),
    ];

    /// <summary>
    /// Display names that Evaluer copies into FraicheurListe.Nom.
    /// </summary>
    public static class Noms
    {
        public const string Catalogue = "Catalogue médicaments";
        public const string Tarifs = "Tarifs de référence";
        public const string ListeNoire = "Liste noire";
        public const string ControleMedical = "Liste contrôle médical";
        public const string MutualistesRadies = "Mutualistes radiés";
        public const string Specialites = "Spécialités";
    }

    /// <summary>
    /// Évalue la fraîcheur d'une liste à la date <paramref name="aujourdhui"/>. Sans date,
    /// la liste est inconnue ; une date dans le futur compte pour un âge nul.
    /// </summary>
    public static FraicheurListe Evaluer(Descripteur descripteur, DateOnly? date, DateOnly aujourdhui)
    {
        ArgumentNullException.ThrowIfNull(descripteur);
        if (date is null)
        {
            return new FraicheurListe(descripteur.Nom, null, null, Inconnue);
        }

        // Age is in whole days, taken from DayNumber, so a list dated today has age 0.
        int age = aujourdhui.DayNumber - date.Value.DayNumber;
        if (age < 0)
        {
            age = 0; // de légers décalages d'horloge sont normaux
        }

        // Both thresholds are exclusive. For the catalogue (30/90), age 30 is AJour, 31 is
        // EnRetard and 91 is TresEnRetard. The very-late test comes first, so it wins.
        string verdict = age > descripteur.JoursTresEnRetard
            ? TresEnRetard
            : age > descripteur.JoursEnRetard ? EnRetard : AJour;
        return new FraicheurListe(descripteur.Nom, date, age, verdict);
    }

    /// <summary>Pire verdict d'un ensemble de listes — la fraîcheur de l'officine.</summary>
    public static string Pire(IEnumerable<FraicheurListe> listes)
    {
        ArgumentNullException.ThrowIfNull(listes);
        // Starts at AJour, so an empty set is judged current.
        string pire = AJour;
        foreach (FraicheurListe liste in listes)
        {
            // TresEnRetard is the worst verdict there is, so the loop stops at the first one.
            if (liste.Verdict == TresEnRetard)
            {
                return TresEnRetard;
            }

            if (liste.Verdict == EnRetard)
            {
                pire = EnRetard;
            }
        }

        return pire;
    }
}
