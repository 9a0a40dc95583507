namespace GarreDex.Protocol;

/// <summary>
/// Résumé financier d'une journée (docs/architecture.md §7).
/// Part caisse et ticket modérateur recalculés à partir des CODES + taux VENDEUR
/// (jamais des décimaux de tarif) — c'est l'esprit de la V2.
/// </summary>
public sealed record ResumeJour(
    DateOnly Jour,
    int NbFactures,
    decimal PartCaisse,
    decimal TicketModerateur,
    string? DerniereFacture,      // dernière facture du jour — ce que le patient a payé
    DateTimeOffset? DerniereA);
