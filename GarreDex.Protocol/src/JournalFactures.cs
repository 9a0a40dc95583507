namespace GarreDex.Protocol;

/// <summary>
/// Une facture, lue de la Porte Chifa, telle que la rapporte le journal
/// Liste-Factures : ses références, l'assuré, le bordereau, le dû et le
/// ticket modérateur.
/// </summary>
public sealed record FactureResume(
    string? NumFact,
    DateOnly? DateFact,
    string? NumAssure,
    string? RangAd,
    string? Beneficiaire,
    string? NumBord,
    decimal Du,
    decimal TicketModerateur);

/// <summary>
/// Le journal des factures lues de la Porte, avec l'indication d'une liste
/// tronquée et l'instant de la mesure.
/// </summary>
public sealed record JournalFactures(
    IReadOnlyList<FactureResume> Factures,
    bool Tronquee,
    DateTimeOffset MesureLe);
