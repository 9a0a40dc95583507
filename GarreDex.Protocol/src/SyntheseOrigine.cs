/*
 * Builds up to three findings from a prescriber summary: too few invoices that carry a prescriber
 * name, the share of named dispensing taken by the first ten prescribers, and how many prescribers
 * appear only once. Construire calls NomsManquants, Concentration and QueueLongue in that order on
 * the same ResumeOrigine and keeps each non-null Conclusion. The counts are read as already
 * computed on ResumeOrigine; only the percentages are derived here.
 */
using System.Collections.Generic;
using System.Linq;
using GarreDex.Protocol.Presentation;

namespace GarreDex.Protocol;

/// <summary>
/// Ce que les prescripteurs des ordonnances racontent de l'officine.
///
/// Aucun seuil statistique : la part des ordonnances nommées, le poids des dix premiers
/// médecins et le nombre de ceux qui ne sont passés qu'une fois.
/// </summary>
public static class SyntheseOrigine
{
    /// <summary>
    /// Number of entries taken from the start of Prescripteurs. The list's existing order decides
    /// who counts as first.
    /// </summary>
    public const int TetePrescripteurs = 10;

    /// <summary>Part des ordonnances nommées à partir de laquelle l'absence de nom n'est plus signalée.</summary>
    public static readonly decimal PartNommeesSuffisante = 80;

    /// <summary>Part à partir de laquelle les dix premiers médecins portent l'officine.</summary>
    public static readonly decimal PartDixPremiersForte = 40;

    /// <summary>
    /// A null summary yields an empty list rather than null.
    /// </summary>
    public static IReadOnlyList<Conclusion> Construire(ResumeOrigine? origine)
    {
        var resultat = new List<Conclusion>();
        if (origine is null)
            return resultat;

        // The missing-name finding is added first, because the later findings describe only the
        // named invoices.
        var manquants = NomsManquants(origine);
        if (manquants is not null)
            resultat.Add(manquants);

        var concentration = Concentration(origine);
        if (concentration is not null)
            resultat.Add(concentration);

        var queue = QueueLongue(origine);
        if (queue is not null)
            resultat.Add(queue);

        return resultat;
    }

    /// <summary>
    /// Si moins de quatre-vingts pour cent des ordonnances portent un nom de médecin, les
    /// phrases suivantes ne parlent que des nommées : l'absence est dite en premier — ce
    /// n'est pas une information, c'est un manquement de saisie.
    /// </summary>
    public static Conclusion? NomsManquants(ResumeOrigine o)
    {
        // A zero total would make the percentage divide by zero, so no finding is made.
        if (o.OrdonnancesTotal <= 0)
            return null;

        // Example: 70 named out of 100 gives a part of 70, below 80, so the finding is made; 80
        // out of 100 is not reported.
        var part = 100m * o.OrdonnancesNommees / o.OrdonnancesTotal;
        if (part >= PartNommeesSuffisante)
            return null;

        var titre = "Le nom du médecin manque sur beaucoup d'ordonnances";
        // The start-date clause appears only when Depuis has a value.
        var detail =
            $"{o.OrdonnancesNommees} ordonnances sur {o.OrdonnancesTotal} portent un nom "
            + $"de prescripteur, soit {Formats.Nombre(part, 0)} %"
            + (o.Depuis is { } depuis ? $", depuis le {Formats.Jour(depuis)}." : ".")
            + " Ce qui suit ne parle donc que de celles-là.";
        return new Conclusion(titre, detail,
            "Le nom se tape à la facturation, dans CHIFA. Rempli, il transforme cette "
            + "liste en carnet d'adresses de votre officine.",
            "M3OnSurfaceVariant",
            "attente");
    }

    /// <summary>
    /// Les dix premiers, à qui on parle : noms, volume servi et ordonnances.
    /// À partir de 40 % dans les dix, l'officine est portée par ceux-là et le dit.
    /// </summary>
    public static Conclusion? Concentration(ResumeOrigine o)
    {
        // An empty prescriber list stops here, which guarantees that tete[0] exists further down.
        if (o.Prescripteurs.Count == 0)
            return null;

        // Rien à concentrer si rien n'a été servi sur ordonnance nommée : la part des
        // premiers serait celle d'un total nul.
        if (o.ServiNomme <= 0)
            return null;

        // Take keeps at most ten entries, so shorter lists use all of their prescribers and the
        // title shows the real count.
        var tete = o.Prescripteurs.Take(TetePrescripteurs).ToList();
        // Example: the head serves 450 out of a ServiNomme of 1000, giving 45, which reaches 40
        // and marks the activity as carried by these prescribers.
        var part = 100m * tete.Sum(p => p.Servi) / o.ServiNomme;
        var porteur = part >= PartDixPremiersForte;
        var premier = tete[0];

        var titre = porteur
            ? $"{tete.Count} médecins font une large part de vos ordonnances"
            : "Vos prescripteurs sont nombreux et dispersés";
        // The number of spellings is mentioned only when Frappes is above one.
        var detail =
            $"Les {tete.Count} premiers pèsent {Formats.Nombre(part, 0)} % de tout ce que "
            + $"vous servez sur ordonnance nommée, sur {o.PrescripteursDistincts} médecins. "
            + $"Le premier, « {premier.Nom} », a signé "
            + Accord.Nom(premier.Ordonnances, "ordonnance")
            + $"{(premier.Frappes > 1 ? $", regroupées depuis {premier.Frappes} orthographes différentes." : ".")}";

        // Only the concentrated case gets advice text and the warning style; the dispersed case
        // passes null and the primary style.
        return new Conclusion(titre, detail,
            porteur
                ? "Ces quelques médecins décident d'une bonne part de votre activité sans le "
                  + "savoir. Se faire connaître d'eux coûte une visite ; les perdre coûte "
                  + "beaucoup plus."
                : null,
            porteur ? "M3Avertissement" : "M3Primary",
            "fidelite");
    }

    /// <summary>
    /// Les prescripteurs qui n'ont envoyé qu'une seule ordonnance, et leur part parmi tous.
    /// La conclusion dit ce qu'elle dit et ne change pas les chiffres : on ne supprime pas
    /// un médecin, et sa première apparition ne sera pas forcément sa dernière.
    /// </summary>
    public static Conclusion? QueueLongue(ResumeOrigine o)
    {
        // No finding is made without distinct prescribers or without any single-visit prescriber;
        // the first test also avoids a division by zero.
        if (o.PrescripteursDistincts <= 0 || o.PrescripteursUneFois <= 0)
            return null;

        // Example: 30 single-visit prescribers out of 120 give 25 %.
        var part = 100m * o.PrescripteursUneFois / o.PrescripteursDistincts;
        var titre = $"{o.PrescripteursUneFois} médecins ne sont passés qu'une fois";
        var detail =
            $"Sur {o.PrescripteursDistincts} prescripteurs, {Formats.Nombre(part, 0)} % n'ont "
            + "envoyé qu'une seule ordonnance : un patient "
            + "de passage, un remplaçant, une garde.";
        return new Conclusion(titre, detail,
            "Il n'y a rien à faire de cette queue, et c'est l'information utile : "
            + "l'effort se porte sur les premiers de la liste, pas sur son volume.",
            "M3OnSurfaceVariant",
            "patients");
    }
}
