namespace GarreDex.Protocol;

/// <summary>Combien, pour un mois, appartient à CNAS et combien à la caisse.</summary>
public sealed record ResumeMois(
    int    Annee,
    int    Mois,
    int    NbFactures,
    decimal PartCaisse,
    decimal TicketModerateur,
    decimal Majoration,
    decimal Fae,
    decimal TotalMoisPrecedent = 0)
{
    /// <summary>La part qui revient à la caisse — la seule que CNAS ne rembourse pas.</summary>
    public decimal Total => PartCaisse + Majoration + Fae;
}
