/*
 * Describes a station status snapshot: database reachability, a diagnostic text, optional
 * identity, version and counter fields, and per-list freshness, stamped with the time it was
 * measured.
 */
namespace GarreDex.Protocol;

/// <summary>
/// État du poste + fraîcheur des référentiels.
/// </summary>
public sealed record FraicheurListe(
    string Nom,
    DateOnly? Date,
    int? AgeJours,
    string Verdict);          // vert | orange | rouge | inconnu

public sealed record EtatPoste(
    bool BaseJoignable,
    string Diagnostic,
    string? NomPharmacie,
    string? CodePs,
    string? VersionChifa,
    int? VersionDb,
    string? VersionPostgres,
    int? ProchaineFacture,
    int? ProchainBordereau,
    IReadOnlyList<FraicheurListe> Listes,
    DateTimeOffset MesureLe);
