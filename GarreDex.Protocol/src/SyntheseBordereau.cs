/*
 * Turns a paid batch statement into findings once its journal is published: where the shortfall
 * sits, and how much pharmacist markup went with rejected prescriptions. Manque defines a line's
 * shortfall for both: the full expected amount for a rejected line, and the unreimbursed part
 * otherwise. OuEstLeManque ranks lines by that shortfall and tells three cases apart: a single
 * line, one line carrying at least ConcentrationForte percent, or a spread-out loss.
 * MajorationPerdue sets the rejected lines' markup against the batch's total shortfall.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GarreDex.Protocol;

/// <summary>Les conclusions d'un bordereau payé, celles qu'on n'a pas besoin d'être pharmacien pour formuler.</summary>
public static class SyntheseBordereau
{
    /// <summary>Au-delà de cette part, une seule ordonnance porte l'essentiel du manque.</summary>
    public const decimal ConcentrationForte = 50m;

    /// <summary>En dessous d'un centime, un manque ne compte pas.</summary>
    public const decimal CentimeUtile = 0.01m;

    public static IReadOnlyList<Conclusion> Construire(RejetsBordereau? detail)
    {
        var conclusions = new List<Conclusion>();
        // An unpublished journal gives no findings; each public method repeats this guard so it
        // can also be called on its own.
        if (detail is null || !detail.JournalPublie) return conclusions;

        var ou = OuEstLeManque(detail);
        if (ou is not null) conclusions.Add(ou);

        var majoration = MajorationPerdue(detail);
        if (majoration is not null) conclusions.Add(majoration);

        return conclusions;
    }

    /// <summary>Ce qui a été refusé, ramené à ce qu'il manque au remboursement.</summary>
    public static decimal Manque(LigneBordereau ligne)
    {
        // A null line throws instead of counting as zero.
        ArgumentNullException.ThrowIfNull(ligne, nameof(ligne));
        return ligne.Rejetee ? ligne.Attendu : ligne.NonRembourse;
    }

    /// <summary>Où est le manque : une ordonnance, une série ordinaire, ou rien du tout.</summary>
    public static Conclusion? OuEstLeManque(RejetsBordereau detail)
    {
        if (detail is null || !detail.JournalPublie) return null;

        // Lines below a cent are dropped and the rest are sorted largest first. The sort is
        // stable, so for equal shortfalls the earlier statement line becomes the worst.
        var ecartees = detail.Lignes
            .Where(l => Manque(l) >= CentimeUtile)
            .OrderByDescending(Manque)
            .ToList();
        if (ecartees.Count == 0) return null;

        decimal manque = ecartees.Sum(Manque);
        if (manque < CentimeUtile) return null;

        var pire = ecartees[0];
        // Every kept line holds at least a cent, so the total is positive and the division is
        // safe. Example: shortfalls of 600, 300 and 100 give 1000 in all and a share of 60 for the
        // first line.
        decimal part = Manque(pire) / manque * 100m;
        string dateFact = pire.DateFact is { } d
            ? " du " + Presentation.Formats.Jour(d)
            : string.Empty;

        if (ecartees.Count == 1)
        {
            return new Conclusion(
                "Une seule ordonnance manque à l'appel",
                $"La n° {pire.NumFact}{dateFact} : {Presentation.Formats.Dinars(Manque(pire))} sur {Presentation.Formats.Dinars(pire.Attendu)} attendus. Tout le reste du bordereau a été "
                + "payé.",
                "Une seule ordonnance à reprendre : elle est dans la liste ci-dessous, avec la raison que la CNAS en donne.",
                CleCouleur: "M3Avertissement", CleIcone: "ordonnances");
        }

        // At 50 or more, one line outweighs the rest combined: 600 of 1000 lands here. Shortfalls
        // of 400, 350 and 250 give 40 and fall through to the dispersed finding.
        if (part >= ConcentrationForte)
        {
            return new Conclusion(
                "Le manque tient à une ordonnance",
                $"{ecartees.Count} ordonnances n'ont pas rapporté {Presentation.Formats.Dinars(manque)} en tout. À elle seule, la n° {pire.NumFact}{dateFact} "
                + $"en fait {Part(part)} — {Presentation.Formats.Dinars(Manque(pire))}.",
                "C'est celle-là qu'il faut reprendre en premier : elle pèse plus que toutes les autres réunies.",
                CleCouleur: "M3Avertissement", CleIcone: "ordonnances");
        }

        return new Conclusion(
            "Le manque est dispersé",
            $"{ecartees.Count} ordonnances n'ont pas rapporté {Presentation.Formats.Dinars(manque)} "
            + $"en tout, et la plus lourde — la n° {pire.NumFact}{dateFact} — n'en fait que {Part(part)}.",
            "Aucune ne porte l'essentiel : il n'y a pas une ordonnance à reprendre mais une série. La liste ci-dessous dit ce qui manque sur chacune.",
            CleCouleur: "M3Avertissement", CleIcone: "ordonnances");
    }

    /// <summary>La majoration qui manque sur les ordonnances écartées.</summary>
    public static Conclusion? MajorationPerdue(RejetsBordereau detail)
    {
        if (detail is null || !detail.JournalPublie) return null;

        // Only rejected lines count toward lost markup; lines that were merely underpaid don't add
        // theirs.
        var rejetees = detail.Lignes.Where(l => l.Rejetee).ToList();
        if (rejetees.Count == 0) return null;

        decimal majoration = rejetees.Sum(l => l.Majoration);
        if (majoration < CentimeUtile) return null;

        // The denominator sums Manque over every line, without the cent filter OuEstLeManque
        // applies. The share is shown only when that total reaches a cent, which also keeps the
        // division off zero. Example: 150 of markup against 1000 of shortfall gives a share of 15.
        decimal manque = detail.Lignes.Sum(Manque);
        string part = manque >= CentimeUtile
            ? ", soit " + Part(majoration / manque * 100m) + " de ce que ce bordereau n'a pas rapporté"
            : string.Empty;

        return new Conclusion(
            "Ce rejet emporte votre marge",
            (rejetees.Count == 1
                ? "L'ordonnance écartée portait "
                : $"Les {rejetees.Count} ordonnances écartées portaient ")
            + Presentation.Formats.Dinars(majoration) + " de majoration" + part + ". La majoration n'est pas le remboursement du produit : c'est ce que vous gagnez à l'avoir servi.",
            null, CleCouleur: "M3Avertissement", CleIcone: "paiement");
    }

    private static string Part(decimal pourcent) => Presentation.Formats.Nombre(pourcent, 1) + " %";
}
