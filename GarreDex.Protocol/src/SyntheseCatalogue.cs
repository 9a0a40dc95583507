/*
 * Reads a CHIFA catalogue search result and yields findings of two kinds: distinct registration
 * codes shown under the exact same label, and presentations lacking a reference tariff. For the
 * second kind, it splits the list with CatalogueChifa.ATarifRef into entries without a tariff and
 * entries with one. It then looks among the tariffed entries for a presentation of the same
 * molecule, matched on Dci ignoring case, to suggest instead. Lesquelles decides whether the
 * untariffed names fit in the sentence.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GarreDex.Protocol;

/// <summary>Les conclusions d'une liste du catalogue CHIFA, lues par celui qui est au guichet.</summary>
public static class SyntheseCatalogue
{
    public static IReadOnlyList<Conclusion> Construire(ResultatsCatalogue? resultats)
    {
        var conclusions = new List<Conclusion>();
        // A null result gives an empty list rather than null.
        if (resultats is null) return conclusions;

        var homonymes = DesHomonymesDansLaListe(resultats);
        if (homonymes is not null) conclusions.Add(homonymes);

        var sansTarif = SansTarifDeReference(resultats);
        if (sansTarif is not null) conclusions.Add(sansTarif);

        return conclusions;
    }

    /// <summary>Deux présentations du catalogue s'affichent sous le même nom et ne sont pas le même produit.</summary>
    public static Conclusion? DesHomonymesDansLaListe(ResultatsCatalogue? resultats)
    {
        var liste = resultats?.Resultats;
        if (liste is null || liste.Count <= 1) return null;

        // Blank labels are set aside and labels are compared exactly, case included. A group
        // counts only when it holds two or more distinct NumEnr values, so the same code listed
        // twice isn't flagged.
        var doublons = liste
            .Where(m => !string.IsNullOrWhiteSpace(m.Designation))
            .GroupBy(m => m.Designation, StringComparer.Ordinal)
            .Where(g => g.Select(m => m.NumEnr).Distinct(StringComparer.Ordinal).Count() > 1)
            .ToList();
        if (doublons.Count == 0) return null;

        // Groups keep first-appearance order; only the first one is detailed, with its codes
        // sorted ordinally and joined by " et ".
        var premier = doublons[0];
        var codes = string.Join(" et ", premier
            .Select(m => m.NumEnr).Distinct(StringComparer.Ordinal)
            .OrderBy(c => c, StringComparer.Ordinal));

        string quoi = doublons.Count == 1
            ? $"Deux fiches de cette liste portent exactement le même libellé"
            : $"{doublons.Count} libellés de cette liste sont portés par plusieurs fiches";

        return new Conclusion(
            "Le même libellé, deux codes",
            $"{quoi} : {premier.Key} — {codes}. CHIFA choisit le médicament par son "
                + "LIBELLÉ et valide la première suggestion : la ligne peut partir sous l'autre code que celui qu'on croyait prendre.",
            "Le code CNAS est la seule identité fiable, et c'est lui qui part sur la facture. Au moindre doute sur une ligne, c'est le code qu'il faut relire, pas le nom.",
            CleCouleur: "M3Avertissement", CleIcone: "concentration");
    }

    /// <summary>Des présentations de la liste n'ont pas de tarif de référence.</summary>
    /// <remarks>
    /// On nomme, quand il existe, une présentation de la même molécule qui en a
    /// un : la phrase devient alors une action.
    /// </remarks>
    public static Conclusion? SansTarifDeReference(ResultatsCatalogue? resultats)
    {
        var liste = resultats?.Resultats;
        // An empty list has nothing to flag.
        if (liste is null || liste.Count == 0) return null;

        var sans = liste.Where(m => !CatalogueChifa.ATarifRef(m.TarifRef)).ToList();
        if (sans.Count == 0) return null;

        // Both sets come from the same predicate, so every entry lands in exactly one of them.
        var avec = liste.Where(m => CatalogueChifa.ATarifRef(m.TarifRef)).ToList();

        // The wording follows the count: all missing ("Aucune des 4"), exactly one ("Une des 4"),
        // or some ("2 des 4").
        string quoi = sans.Count == liste.Count
            ? $"Aucune des {liste.Count} présentations de cette liste n'a de tarif de référence"
            : sans.Count == 1
                ? "Une des " + liste.Count + " présentations de cette liste n'a pas de tarif de "
                    + "référence"
                : $"{sans.Count} des {liste.Count} présentations de cette liste n'ont pas de "
                    + "tarif de référence";

        // Untariffed entries are scanned in list order, and the first tariffed entry sharing a
        // molecule is kept. Entries with no Dci are skipped, so autre is null when no molecule is
        // shared.
        var autre = sans
            .Where(m => !string.IsNullOrEmpty(m.Dci))
            .Select(m => avec.FirstOrDefault(a =>
                string.Equals(a.Dci, m.Dci, StringComparison.OrdinalIgnoreCase)))
            .FirstOrDefault(a => a is not null);

        // A named substitute comes first; otherwise the advice depends on how many tariffed
        // entries exist. When every entry lacks a tariff, avec is empty, so autre is null and the
        // 0 arm applies.
        string consequence = autre is not null
            ? $"Pour la même molécule, {autre.Designation} en porte un "
              + $"({Presentation.Formats.Dinars(autre.TarifRef!.Value)}) : la servir ne ferme rien."
            : avec.Count switch
            {
                0 => "Cherchez la molécule plutôt que la marque : une autre présentation en porte peut-être un.",
                1 => "L'autre de cette liste en porte un.",
                _ => $"Les {avec.Count} autres de cette liste en portent un.",
            };

        return new Conclusion(
            "Des présentations qui ferment la majoration",
            quoi + Lesquelles(sans, liste.Count) + ". En servir une ferme l'enveloppe de majoration Type 2 de TOUTE l'ordonnance, pas seulement de sa ligne.",
            consequence,
            CleCouleur: "M3Avertissement", CleIcone: "du");
    }

    /// <summary>Les noms, s'ils tiennent sur la conclusion ; sinon on y renvoie à l'affichage.</summary>
    private static string Lesquelles(IReadOnlyList<MedicamentResume> sansTarif, int total)
    {
        // When every presentation lacks a tariff the sentence already says so, and no names are
        // added. Up to three names are listed, and more are referred to the list's highlighting.
        // Example: 6 entries with 2 untariffed give " : A, B".
        if (sansTarif.Count == total) return string.Empty;
        return sansTarif.Count <= 3
            ? " : " + string.Join(", ", sansTarif.Select(m => m.Designation))
            : ", signalées en orange dans la liste";
    }
}
