/*
 * Immutable records for a Chifa invoice and its lines. Each line carries its own amount, split
 * between the fund share and the patient ticket. The invoice header holds its own totals beside
 * the list of lines.
 */
using System;
using System.Collections.Generic;

namespace GarreDex.Protocol;

/// <summary>
/// Ligne d'une facture Chifa : médicament, quantité, prix et répartition entre la part
/// caisse et le ticket modérateur.
/// </summary>
public sealed record LigneFactureChifa(
    string NumEnr,
    string Designation,
    decimal Qte,
    decimal Ppa,
    decimal Montant,
    decimal PartCaisse,
    decimal TicketModerateur,
    bool Remboursable);

/// <summary>
/// Du adds three of the header totals and leaves TicketModerateur out.
/// </summary>
public sealed record FactureChifa(
    string NumFact,
    DateOnly? DateFact,
    string NumAssure,
    string RangAd,
    string NumBord,
    decimal PartCaisse,
    decimal Majoration,
    decimal Fae,
    decimal TicketModerateur,
    IReadOnlyList<LigneFactureChifa> Lignes)
{
    /// <summary>Montant dû : part caisse + majoration + FAE.</summary>
    public decimal Du => PartCaisse + Majoration + Fae;
}
