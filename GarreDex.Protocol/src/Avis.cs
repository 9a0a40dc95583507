namespace GarreDex.Protocol;

/// <summary>Ligne détaillée d'un avis de contrôle médical.</summary>
public sealed record LigneAvisCm(string NumEnr, string Designation, decimal Qte, decimal QteAccordee, decimal QteRefusee,
    decimal Ppa, decimal Montant, string CodeLigne)
{
    /// <summary>Une ligne est refusée ou partiellement refusée dès qu'une quantité est non accordée.</summary>
    public bool EstRefusee => QteRefusee > 0;

    /// <summary>Valeur indicative du refus (quantité refusée valorisée au PPA).</summary>
    public decimal ValeurRefusee => QteRefusee > 0 ? QteRefusee * Ppa : 0m;
}

/// <summary>En-tête d'un avis de contrôle médical.</summary>
public sealed record AvisCmResume(string NumFact, DateOnly? DateFact, DateOnly? DateCm, string? RefCm, string Decision,
    string? Motif, string? NumAssure, string? RangAd, decimal MontantFacture, decimal PartCaisse, int NbLignes,
    int NbLignesRefusees, decimal ValeurRefusee);

/// <summary>Détail d'un avis : en-tête et lignes (médicaments, P.P.A).</summary>
public sealed record AvisCmDetail(AvisCmResume Entete, IReadOnlyList<LigneAvisCm> Lignes, string? Note);
