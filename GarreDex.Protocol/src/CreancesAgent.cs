/*
 * Types for claim ageing: where a reference date came from, the age bands, a read-only claim row,
 * and a band total as displayed.
 */
using System;

namespace GarreDex.Protocol
{
    /// <summary>Origine de la date servant à l'ancienneté d'une créance.</summary>
    public enum SourceDateCreance
    {
        /// <summary>
        /// Neither date was usable; DateDeReference pairs this with a null date.
        /// </summary>
        Aucune,

        /// <summary>Date de clôture.</summary>
        Cloture,

        /// <summary>Date de la facture la plus récente.</summary>
        DerniereFacture
    }

    /// <summary>
    /// Classer decides which band a claim falls in, and OrdreAffichage, not this declaration order,
    /// sets the order they are displayed in.
    /// </summary>
    public enum TrancheAnciennete
    {
        MoinsDe30,
        De31a60,
        De61a90,
        PlusDe90,

        /// <summary>Date absente ou illisible.</summary>
        Indatable
    }

    /// <summary>Une tranche telle que l'officine l'affiche.</summary>
    public sealed record TrancheCreance(string Cle, string Libelle, int Nombre, decimal Du);
}
