/*
 * Carries an activity report as ranked lists of dispensings by drug, speciality and month,
 * optional rankings by amount served, and the window's overall count and amount totals. Callers
 * pass any of the lists to PartDuTout to get its percentage share of the matching total.
 * ParMontantDisponible tells whether any amount ranking can be shown.
 */
namespace GarreDex.Protocol;

/// <summary>
/// Le relevé d'<c>activite</c> : les classements établis sur les délivrances, par médicament, par spécialité et par
/// mois, et, sur les <b>mêmes</b> délivrances, par <b>montant servi</b>. S'y ajoutent les totaux de ces classements
/// et les <b>mesures</b> de l'officine.
/// </summary>
/// <remarks>Les arguments sont positionnels : ne pas recompiler ce contrat en plaçant un nouvel argument
/// <b>au milieu</b> de l'ordre, mais l'ajouter en queue.</remarks>
/// <param name="TopMedicamentsParMontant">
/// Le classement par <b>montant servi</b> des mêmes délivrances, par médicament ; <c>null</c> s'il n'est pas livré.
/// Voir <see cref="ParMontantDisponible"/>.
/// </param>
/// <param name="ToutesDelivrances">Le nombre total de délivrances sur la fenêtre.</param>
/// <param name="ToutMontantServi">Le montant total servi sur la fenêtre.</param>
/// <param name="Mesures">Les mesures de l'officine ; <c>null</c> si rien n'a été joint.</param>
public sealed record Activite(
    IReadOnlyList<LigneActivite> TopMedicaments,
    IReadOnlyList<LigneActivite> TopSpecialites,
    IReadOnlyList<LigneActivite> ParMois,
    DateTimeOffset MesureLe,
    IReadOnlyList<LigneActivite>? TopMedicamentsParMontant = null,
    IReadOnlyList<LigneActivite>? TopSpecialitesParMontant = null,
    long ToutesDelivrances = 0L,
    decimal ToutMontantServi = 0m,
    MesuresOfficine? Mesures = null)
{
    /// <summary>
    /// La part, en pourcentage, des lignes d'une liste dans le total : le montant servi si <paramref name="parMontant"/>,
    /// sinon le nombre de délivrances. <c>null</c> quand le total correspondant n'est pas positif.
    /// </summary>
    public decimal? PartDuTout(IReadOnlyList<LigneActivite> liste, bool parMontant)
    {
        // A null list is rejected here with an ArgumentNullException naming liste, before any
        // summing.
        ArgumentNullException.ThrowIfNull(liste);
        // The count path casts each Nombre to decimal so that the division keeps its fractional
        // part instead of truncating. For example, counts 30 and 20 over 200 dispensings give 50 /
        // 200 × 100 = 25. A total of zero, which is the default when totals are not supplied,
        // yields null rather than dividing by zero.
        return parMontant
            ? ToutMontantServi > 0m ? liste.Sum(l => l.Montant) / ToutMontantServi * 100m : null
            : ToutesDelivrances > 0L ? liste.Sum(l => (decimal)l.Nombre) / ToutesDelivrances * 100m : null;
    }

    /// <summary>
    /// <c>true</c> quand au moins un des deux classements par montant est livré et non vide.
    /// </summary>
    public bool ParMontantDisponible =>
        TopMedicamentsParMontant is { Count: > 0 } || TopSpecialitesParMontant is { Count: > 0 };
}
