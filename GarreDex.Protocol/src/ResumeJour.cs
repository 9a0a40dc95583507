namespace GarreDex.Protocol;

/// <summary>
/// Résumé financier d'une journée.
/// Part caisse et ticket modérateur recalculés à partir des CODES + taux VENDEUR
/// (jamais des décimaux de tarif).
/// </summary>
public sealed record ResumeJour(
    DateOnly Jour,
    int NbFactures,
    decimal PartCaisse,
    decimal TicketModerateur,
    string? DerniereFacture,      // dernière facture du jour — ce que le patient a payé
    DateTimeOffset? DerniereA);
