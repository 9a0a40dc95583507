/*
 * Produces notes about one FicheMedicament by comparing the drug with its neighbours. Construire
 * first asks whether a refundable product without a reference tariff has an equivalent that has
 * one. It then asks whether other records share its exact label, and keeps each non-null result in
 * that order. Tariff presence is always judged by CatalogueChifa.ATarifRef, and every note uses
 * the same warning style key.
 */
namespace GarreDex.Protocol;

/// <summary>
/// Ce qu'une fiche médicament a de remarquable, énoncé sous forme de phrases.
/// </summary>
/// <remarks>
/// <para>
/// Le même langage que <see cref="SyntheseFacture"/> : la synthèse parle en tête,
/// le détail ne disparaît pas derrière elle.
/// </para>
/// <para>
/// <b>Aucun nom de médicament écrit en dur.</b> Ce module ne raconte que ce qui vient
/// de la fiche et de ses voisins.
/// </para>
/// </remarks>
public static class SyntheseMedicament
{
    /// <summary>
    /// Ordonnées.
    /// </summary>
    public static IReadOnlyList<Conclusion> Construire(FicheMedicament? fiche)
    {
        var r = new List<Conclusion>();
        if (fiche is null)
        {
            return r;
        }

        var majoration = FermeLaMajoration(fiche);
        if (majoration is not null)
        {
            r.Add(majoration);
        }

        var doublon = DeuxFichesPourUnLibelle(fiche);
        if (doublon is not null)
        {
            r.Add(doublon);
        }

        return r;
    }

    /// <summary>Ce produit n'a pas de tarif de référence — un voisin l'a ?</summary>
    /// <remarks>
    /// Servir un produit sans tarif de référence rend la <b>majoration CHIFA Type 2 impossible</b>.
    /// </remarks>
    public static Conclusion? FermeLaMajoration(FicheMedicament fiche)
    {
        if (fiche is null)
        {
            return null;
        }
        var medicament = fiche.Medicament;
        // Non-refundable products have nothing to gain, so they end here. The next two guards do
        // the same for products that already have a tariff and for records with no equivalents.
        if (!medicament.Remboursable)
        {
            return null;
        }
        if (CatalogueChifa.ATarifRef(medicament.TarifRef))
        {
            return null;
        }
        if (fiche.Equivalents.Count == 0)
        {
            return null;
        }

        // Keeps refundable equivalents that have a reference tariff, cheapest first.
        // TarifRef!.Value is read only for entries that passed ATarifRef. Example: with tariffs of
        // 120 and 85, the record at 85 is cited.
        var ouvrantLaMajoration = fiche.Equivalents
            .Where(e => e.Remboursable && CatalogueChifa.ATarifRef(e.TarifRef))
            .OrderBy(e => e.TarifRef!.Value)
            .ToList();

        // Equivalents exist but none qualifies. The note then says the surcharge is lost whichever
        // one is served, and it carries no advice.
        if (ouvrantLaMajoration.Count == 0)
        {
            return new Conclusion(
                "Aucun équivalent ne sauve la majoration",
                $"Ni celui-ci ni aucun de ses {GarreDex.Protocol.Presentation.Accord.Nom(fiche.Equivalents.Count, "équivalent")} n'a de tarif de " +
                "référence : sur une ordonnance de Type 2, la majoration tombera quel " +
                "que soit celui qu'on sert.",
                null,
                "M3Avertissement",
                "paiement");
        }

        // This is the cheapest qualifying equivalent. The first count in the body is of qualifying
        // equivalents, and the second is of all equivalents.
        var ouvrant = ouvrantLaMajoration[0];

        static string Dinars(decimal d) => GarreDex.Protocol.Presentation.Formats.Dinars(d);

        var titre = "Un équivalent garde votre majoration";
        return new Conclusion(
            titre,
            $"Celui-ci n'a pas de tarif de référence, mais {ouvrantLaMajoration.Count} de " +
            $"ses {GarreDex.Protocol.Presentation.Accord.Nom(fiche.Equivalents.Count, "équivalent")} {GarreDex.Protocol.Presentation.Accord.Mot(ouvrantLaMajoration.Count, "en a", "en ont")} un. " +
            $"Le moins cher : {ouvrant.Designation} ({Dinars(ouvrant.TarifRef!.Value)}).",
            "Servir l'un d'eux garde l'enveloppe de majoration Type 2 de l'ordonnance entière. La liste est juste en dessous, avec le tarif de chacun.",
            "M3Avertissement",
            "paiement");
    }

    /// <summary>D'autres enregistrements portent exactement ce libellé.</summary>
    /// <remarks>
    /// CHIFA choisit le médicament par son libellé et valide le premier de la liste :
    /// deux codes pour un libellé, et la ligne peut partir sous l'autre.
    /// </remarks>
    public static Conclusion? DeuxFichesPourUnLibelle(FicheMedicament fiche)
    {
        var homonymes = fiche?.Homonymes;
        // A null record, a null homonym list or an empty list all give no note.
        if (homonymes is null || homonymes.Count <= 0)
        {
            return null;
        }

        // fiche cannot be null past the guard above.
        var actuel = fiche!.Medicament;

        string codes = string.Join(", ", homonymes.Select(h => h.NumEnr));
        // This sentence opens the body; the conclusion's title stays fixed.
        string ouverture = homonymes.Count == 1
            ? $"Une autre fiche porte exactement ce libellé : le code {codes}."
            : $"{homonymes.Count} autres fiches portent exactement ce libellé : {codes}.";

        string corps = ouverture + " CHIFA choisit le médicament par son LIBELLÉ et " +
                         "valide le premier de la liste : la ligne peut partir sous " +
                         $"l'un d'eux plutôt que sous {actuel.NumEnr}.";

        // At most one extra clause is added, and non-refundable homonyms take priority. Refundable
        // homonyms without a tariff are named only when the current record has a tariff. Example:
        // homonym A non-refundable and homonym B without a tariff mention only A.
        var pasRemboursables = homonymes.Where(h => !h.Remboursable).ToList();
        var pasDeTarif = homonymes.Where(h => h.Remboursable && !CatalogueChifa.ATarifRef(h.TarifRef)).ToList();

        if (pasRemboursables.Count > 0)
        {
            corps += " Et " + string.Join(", ", pasRemboursables.Select(h => h.NumEnr)) +
                       " n'est pas remboursable.";
        }
        else if (pasDeTarif.Count > 0 && CatalogueChifa.ATarifRef(actuel.TarifRef))
        {
            corps += " Et " + string.Join(", ", pasDeTarif.Select(h => h.NumEnr)) +
                       " n'a pas de tarif de référence, là où celui-ci en a un.";
        }

        return new Conclusion(
            "Deux fiches pour un seul libellé",
            corps,
            "Après la vente, le code retenu se lit sur la facture : c'est LUI qui " +
            "sera remboursé, pas celui qu'on a choisi à l'écran.",
            "M3Avertissement",
            "rupture");
    }
}
