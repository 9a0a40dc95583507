namespace GarreDex.Protocol;

/// <summary>
/// Une <b>facture</b> posée sur le bordereau, avec ses montants.
/// </summary>
/// <param name="NumFact">Le numéro de la facture.</param>
/// <param name="DateFact">La date de la facture ; <c>null</c> si absente.</param>
/// <param name="Attendu">Le montant attendu.</param>
/// <param name="Majoration">La majoration.</param>
/// <param name="Paye">Le montant payé ; <c>null</c> quand il n'est pas renseigné.</param>
/// <param name="Rejetee"><c>true</c> quand la facture est rejetée.</param>
/// <param name="Fae">Le montant déduit de l'attendu dans <see cref="NonRembourse"/> ; 0 par défaut.</param>
public sealed record LigneBordereau(
    string NumFact,
    DateOnly? DateFact,
    decimal Attendu,
    decimal Majoration,
    decimal? Paye,
    bool Rejetee,
    decimal Fae = 0m)
{
    /// <summary>
    /// Ce qui reste non remboursé sur une facture <b>non rejetée</b> dont le payé est connu : l'attendu, moins
    /// <see cref="Fae"/> et le payé, jamais négatif ; 0 sinon.
    /// </summary>
    public decimal NonRembourse =>
        Rejetee || Paye is not { } paye ? 0m : Math.Max(0m, Attendu - Fae - paye);
}

/// <summary>
/// Les rejets d'un bordereau : ses totaux, les factures non payées et, le cas échéant, le détail de ses factures.
/// </summary>
public sealed record RejetsBordereau(
    string NumBord,
    bool JournalPublie,
    int NbFactures,
    int NbFacturesPayees,
    decimal MontantAttendu,
    decimal MontantPaye,
    decimal MontantRejete,
    IReadOnlyList<string> FacturesNonPayees,
    string Note,
    decimal MontantMajoration = 0m,
    IReadOnlyList<LigneBordereau>? Factures = null,
    DateOnly? DatePaiement = null,
    decimal MontantFaeHorsJournal = 0m)
{
    /// <summary>Les factures du bordereau ; vide quand elles ne sont pas livrées.</summary>
    public IReadOnlyList<LigneBordereau> Lignes => Factures ?? Array.Empty<LigneBordereau>();
}
