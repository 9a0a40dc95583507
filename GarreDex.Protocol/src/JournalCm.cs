/*
 * Snapshot record of waiting items: count, oldest age in days, refused total, per-item summaries
 * and measurement time.
 */
namespace GarreDex.Protocol;

public sealed record JournalCm(
    int NbEnAttente,
    int? PlusAncienneJours,
    decimal ValeurRefuseeTotale,
    IReadOnlyList<AvisCmResume> Avis,
    DateTimeOffset MesureLe,
    int? NbAvisRendus = null);
