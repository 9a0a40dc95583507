namespace GarreDex.Protocol;

// Données échangées entre l'hôte principal et le module d'affichage :
// renouvellements de traitements chroniques et répartition des ordonnances
// par origine de prescripteur.

/// <summary>
/// Un produit dont le renouvellement est à servir ou en retard.
/// </summary>
/// <param name="CodeCnas">Code CNAS du produit.</param>
/// <param name="Designation">Désignation du produit.</param>
/// <param name="Fin">Date jusqu'à laquelle le bénéficiaire a été servi.</param>
/// <param name="Jours">Jours de traitement.</param>
public sealed record ProduitRenouvellement(
    string CodeCnas,
    string Designation,
    DateOnly Fin,
    int Jours);

/// <summary>
/// Patient concerné par des renouvellements à servir ou en retard, avec sa
/// <paramref name="Valeur"/> et la liste de ses produits.
/// </summary>
public sealed record PatientRenouvellement(
    string NumAssure,
    string RangAd,
    string Nom,
    string Prenom,
    string Lien,
    string Etat,
    DateOnly Echeance,
    int Jours,
    decimal Valeur,
    IReadOnlyList<ProduitRenouvellement> Produits,
    string? Telephone = null);

/// <summary>
/// Récapitulatif envoyé au module : deux listes (à venir, en retard) plus, pour
/// chacune, le décompte avant tronquage, afin que le module puisse le dire en clair.
/// </summary>
public sealed record ResumeRenouvellements(
    IReadOnlyList<PatientRenouvellement> AVenir,
    IReadOnlyList<PatientRenouvellement> EnRetard,
    int TotalAVenir,
    int TotalEnRetard,
    decimal ValeurEnRetard,
    DateOnly Jour);

/// <summary>
/// Origine des prescripteurs des ordonnances du jour, une entrée par prescripteur.
/// </summary>
public sealed record OriginePrescripteur(
    string Nom,
    int Ordonnances,
    int Patients,
    decimal Servi,
    int Frappes);
