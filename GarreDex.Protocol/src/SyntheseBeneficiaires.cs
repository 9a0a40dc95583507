/*
 * Reads a beneficiary search result and yields findings of two kinds: people sharing one full name
 * under different insured numbers, or a list that is one family under a single insured number. The
 * two exclude each other, because a single shared number leaves no name group with two distinct
 * numbers, so Construire returns at most one entry. The family finding describes members by link,
 * ordered insured, spouse, child, ascendant, then any other link. It also says how many have never
 * been served here.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GarreDex.Protocol;

/// <summary>Les conclusions d'une liste de bénéficiaires.</summary>
/// <remarks>
/// Le numéro d'assuré ne désigne pas une personne mais une famille.
/// </remarks>
public static class SyntheseBeneficiaires
{
    public static IReadOnlyList<Conclusion> Construire(ResultatsRecherche? resultats)
    {
        var conclusions = new List<Conclusion>();
        // A null result gives an empty list rather than null.
        if (resultats is null) return conclusions;

        var doublons = DesHomonymes(resultats);
        if (doublons is not null) conclusions.Add(doublons);

        var famille = UneSeuleFamille(resultats);
        if (famille is not null) conclusions.Add(famille);

        return conclusions;
    }

    /// <summary>Deux personnes distinctes portant le même nom complet.</summary>
    public static Conclusion? DesHomonymes(ResultatsRecherche? resultats)
    {
        var liste = resultats?.Resultats;
        // A single beneficiary can't have a homonym.
        if (liste is null || liste.Count <= 1) return null;

        // A name group counts only if its members carry at least two distinct insured numbers, so
        // the same name repeated under one number is ignored.
        var doublons = liste
            .GroupBy(b => BeneficiaireChifa.NomComplet(b.Nom, b.Prenom), StringComparer.Ordinal)
            .Where(g => g.Select(b => b.NumAssure).Distinct(StringComparer.Ordinal).Count() > 1)
            .ToList();
        if (doublons.Count == 0) return null;

        // Groups keep first-appearance order; only the first one is detailed, with its distinct
        // numbers sorted ordinally and joined with " et ".
        var premier = doublons[0];
        var numeros = premier
            .Select(b => b.NumAssure).Distinct(StringComparer.Ordinal)
            .OrderBy(n => n, StringComparer.Ordinal).ToList();
        var assures = string.Join(" et ", numeros);

        string quoi = doublons.Count == 1
            ? (numeros.Count == 2 ? "Deux" : numeros.Count.ToString()) + " personnes de cette liste portent le même nom : " + premier.Key
            : $"{doublons.Count} noms de cette liste sont portés par plusieurs personnes, dont {premier.Key}";

        return new Conclusion(
            "Le même nom, deux patients",
            quoi + " — " + assures + ". Ce ne sont pas deux fiches du même assuré : ce sont deux dossiers, deux droits, deux historiques.",
            "Le numéro d'assuré est ce qui les sépare. Sur une carte CHIFA en main, c'est lui qu'il faut comparer, pas le nom.",
            CleCouleur: "M3Avertissement", CleIcone: "patients");
    }

    /// <summary>Tous les noms portent le même numéro d'assuré : une famille.</summary>
    public static Conclusion? UneSeuleFamille(ResultatsRecherche? resultats)
    {
        var liste = resultats?.Resultats;
        if (liste is null || liste.Count <= 1) return null;

        // The first entry's number is the reference. A blank one ends the check, and any entry
        // with a different number, compared exactly, means more than one family.
        string nss = liste[0].NumAssure;
        if (string.IsNullOrWhiteSpace(nss)) return null;
        if (liste.Any(b => !string.Equals(b.NumAssure, nss, StringComparison.Ordinal))) return null;

        // OrderBy is stable, so links outside the four known ones keep their first-appearance
        // order. Example: Assuré, Enfant, Conjoint, Enfant gives "l'assuré", "le conjoint", "2
        // enfants".
        var liens = liste
            .GroupBy(b => b.Lien, StringComparer.Ordinal)
            .OrderBy(g => RangDuLien(g.Key))
            .Select(g => g.Count() == 1 ? Singulier(g.Key) : $"{g.Count()} {Pluriel(g.Key)}")
            .ToList();

        // The list holds at least two entries here, so the all-members arm never collides with the
        // 0 or 1 arms: 2 unserved out of 2 reads "Aucun", while 2 out of 5 reads "2 n'ont jamais
        // été servis ici".
        int sansVente = liste.Count(b => b.NbFactures == 0);
        string dont = sansVente switch
        {
            0 => "Tous ont déjà été servis ici.",
            1 => "Un seul n'a jamais été servi ici.",
            _ when sansVente == liste.Count => "Aucun n'a jamais été servi ici.",
            _ => $"{sansVente} n'ont jamais été servis ici.",
        };

        return new Conclusion(
            $"Une seule famille, {liste.Count} bénéficiaires",
            $"Le numéro {nss} couvre {Enumerer(liens)}. {dont}",
            "Un numéro d'assuré désigne la famille entière : c'est le rang qui désigne la personne, et son historique.",
            CleCouleur: "M3OnSurfaceVariant", CleIcone: "patients");
    }

    /// <summary>L'assuré d'abord, puis ceux qui le suivent dans la carte.</summary>
    private static int RangDuLien(string? lien) => lien switch
    {
        "Assuré" => 0, "Conjoint" => 1, "Enfant" => 2, "Ascendant" => 3, _ => 4,
    };

    /// <summary>
    /// A null or unknown link falls to the generic dependant wording, and Pluriel does the same.
    /// </summary>
    private static string Singulier(string? lien) => lien switch
    {
        "Assuré" => "l'assuré", "Conjoint" => "le conjoint", "Enfant" => "un enfant",
        "Ascendant" => "un ascendant", _ => "un ayant droit",
    };

    private static string Pluriel(string? lien) => lien switch
    {
        "Assuré" => "assurés", "Conjoint" => "conjoints", "Enfant" => "enfants",
        "Ascendant" => "ascendants", _ => "ayants droit",
    };

    /// <summary>
    /// Joins with commas and a final " et ": three parts give "a, b et c".
    /// </summary>
    private static string Enumerer(IReadOnlyList<string> morceaux) => morceaux.Count switch
    {
        0 => "personne",
        1 => morceaux[0],
        _ => string.Join(", ", morceaux.Take(morceaux.Count - 1)) + " et " + morceaux[^1],
    };
}
