namespace GarreDex.Protocol;

/// <summary>
/// Ce que la pharmacie sait aujourd'hui de l'origine de ses ordonnances.
///
/// <para>Cet objet porte les nombres bruts. Les chaînes affichées sont produites à la frontière de
/// présentation.</para>
/// </summary>
public sealed record ResumeOrigine(
    IReadOnlyList<OriginePrescripteur> Prescripteurs,
    int OrdonnancesTotal,
    int OrdonnancesNommees,
    int PrescripteursDistincts,
    int PrescripteursUneFois,
    decimal ServiNomme,
    DateOnly? Depuis,
    DateTimeOffset MesureLe);
