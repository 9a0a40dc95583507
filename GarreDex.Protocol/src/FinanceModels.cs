namespace GarreDex.Protocol;

/// <summary>
/// Résumé créances CNAS.
/// </summary>
public sealed record CreancesResume(
    decimal TotalDu,
    decimal TotalEnAttente,
    int EnAttenteDeReponse,
    int HorsChampCnas,
    decimal TotalHorsChampCnas,
    IReadOnlyList<TrancheCreance> Tranches,
    IReadOnlyList<BordereauCreance> Bordereaux,
    DateTimeOffset? DerniereInterrogation,
    string? Avertissement,
    decimal? MoisTypique = null);

/// <summary>Résultat synthétisé d'une recherche.</summary>
public sealed record BeneficiaireResume(
    string NumAssure,
    string RangAd,
    string Nom,
    string Prenom,
    string Lien,
    int NbFactures,
    DateOnly? DerniereDelivrance);

/// <summary>Résultats d'une recherche, avec un drapeau de troncature distinct.</summary>
public sealed record ResultatsRecherche(IReadOnlyList<BeneficiaireResume> Resultats, bool Tronquee);
