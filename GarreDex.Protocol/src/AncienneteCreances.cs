/*
 * Picks the date a claim's age counts from, classes an age in days into bands, and totals claims
 * per band. The age itself is not computed here. Repartir runs Classer on each claim's AgeJours
 * and labels the result with Libelle. It emits bands in OrdreAffichage order, oldest first.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GarreDex.Protocol
{
    /// <summary>Tranches d'ancienneté ; DIA au-delà de 90 jours.</summary>
    public static class AncienneteCreances
    {
        /// <summary>
        /// Inclusive upper bound of De61a90: an age of 90 stays there, and 91 goes to PlusDe90.
        /// </summary>
        public const int JoursRelance = 90;

        /// <summary>
        /// L'ancienneté se rapporte à la clôture quand elle existe, sinon à la
        /// dernière facture du tiers.
        /// </summary>
        public static (DateOnly? Date, SourceDateCreance Source) DateDeReference(
            DateTime? cloture,
            DateTime? derniereFacture)
        {
            // The closure date wins whenever DatesChifa.ReelleJour returns a day for it; the last
            // invoice date is used only otherwise.
            if (DatesChifa.ReelleJour(cloture) is { } jourCloture)
                return (jourCloture, SourceDateCreance.Cloture);

            if (DatesChifa.ReelleJour(derniereFacture) is { } facture)
                return (facture, SourceDateCreance.DerniereFacture);

            return (null, SourceDateCreance.Aucune);
        }

        /// <summary>
        /// Arms are tried in order, so each bound is inclusive: 30 gives MoinsDe30, 31 and 60 give
        /// De31a60, 61 gives De61a90. A negative age lands in MoinsDe30.
        /// </summary>
        public static TrancheAnciennete Classer(int? ageJours) => ageJours switch
        {
            null => TrancheAnciennete.Indatable,
            <= 30 => TrancheAnciennete.MoinsDe30,
            <= 60 => TrancheAnciennete.De31a60,
            <= JoursRelance => TrancheAnciennete.De61a90,
            _ => TrancheAnciennete.PlusDe90
        };

        /// <summary>
        /// Indatable reaches the default arm and reads "Sans date".
        /// </summary>
        public static string Libelle(TrancheAnciennete tranche) => tranche switch
        {
            TrancheAnciennete.MoinsDe30 => "Moins de 30 jours",
            TrancheAnciennete.De31a60 => "31 à 60 jours",
            TrancheAnciennete.De61a90 => "61 à 90 jours",
            TrancheAnciennete.PlusDe90 => "Plus de 90 jours",
            _ => "Sans date"
        };

        /// <summary>Ordre de relance : la créance la plus ancienne d'abord.</summary>
        public static readonly IReadOnlyList<TrancheAnciennete> OrdreAffichage =
        [
            TrancheAnciennete.PlusDe90,
            TrancheAnciennete.De61a90,
            TrancheAnciennete.De31a60,
            TrancheAnciennete.MoinsDe30,
            TrancheAnciennete.Indatable
        ];

        public static IReadOnlyList<TrancheCreance> Repartir(IEnumerable<BordereauCreance> creances)
        {
            ArgumentNullException.ThrowIfNull(creances);

            // Holds a running count and amount per band; GetValueOrDefault starts a band's first
            // claim from (0, 0).
            var parTranche = new Dictionary<TrancheAnciennete, (int Nombre, decimal Du)>();
            foreach (var creance in creances)
            {
                var tranche = Classer(creance.AgeJours);
                var cumul = parTranche.GetValueOrDefault(tranche);
                parTranche[tranche] = (cumul.Nombre + 1, cumul.Du + creance.Du);
            }

            // The ContainsKey filter drops empty bands and Cle is the enum name. Example: claims
            // aged 10, 95 and null come out as PlusDe90, MoinsDe30, Indatable.
            return OrdreAffichage
                .Where(parTranche.ContainsKey)
                .Select(t => new TrancheCreance(t.ToString(), Libelle(t), parTranche[t].Nombre, parTranche[t].Du))
                .ToList();
        }
    }
}
