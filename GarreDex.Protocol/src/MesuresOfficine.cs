namespace GarreDex.Protocol;

/// <summary>
/// Ce que les ordonnances disent de l'activité d'une officine.
///
/// <para>Les fractions sont de 0 à 1. La chaîne affichée est produite à la frontière de présentation.</para>
/// </summary>
public sealed record MesuresOfficine(
    DateOnly? Depuis,
    int ProduitsDistincts,
    decimal PartTop20,
    decimal PartTop100,
    int PatientsServis,
    decimal PartPatientsUneFois,
    decimal PartDixPourCentFideles,
    decimal PartOrdonnancesChroniques,
    decimal LignesParOrdonnance,
    decimal PartMajoration,
    IReadOnlyList<LigneActivite> ParJourSemaine);
