/*
 * Records that follow claim batches, each carrying the amount owed (Du) and the amount transferred
 * (Vire): single open lines, a summary of them, and the insurer's recorded reply per batch. Rejet
 * is derived rather than stored, and only when Verdict is exactly "Paye", MontantPaye is set and
 * Du exceeds it: Du 1200 with MontantPaye 1000 gives 200, while a payment of 1200 or more gives
 * null.
 */
namespace GarreDex.Protocol;

/// <summary>
/// Une facturation qui n'a pas encore été réglée — Chifa paie un mois ou deux,
/// jamais plus : ce qui traîne plus longtemps traîne vraiment.
/// </summary>
public sealed record BordereauLigne(
    string          NumBord,
    string          Etat,
    decimal         Du,
    decimal         Vire,
    DateTimeOffset? Cloture,
    int?            AgeJours);

/// <summary>
/// Groups the open-batch count, the closed-but-unpaid count and its total amount, plus a list of
/// batch lines; nothing here ties the list's length to either count.
/// </summary>
public sealed record BordereauxResume(
    int  Ouverts,
    int  ClotureSansVirement,
    decimal MontantSansVirement,
    IReadOnlyList<BordereauLigne> PlusAnciens);

/// <summary>
/// Ce que CNAS a dit de la réception d'un bordereau — capturé parce qu'il ne le dit
/// qu'une fois, et que c'est ce qui permet de savoir, bien plus tard, d'où venait un
/// rejet.
///
/// Le cas qui a poussé à le stocker : un bordereau rejeté dont la date a été lue depuis
/// un champ de version, affichée comme s'il datait du lendemain de sa facturation. Les
/// retards ne se calculent qu'à partir d'une date vraie — et pour pouvoir le vérifier a
/// posteriori, il faut savoir quelle valeur a été utilisée, pas seulement laquelle.
/// </summary>
public sealed record BordereauCreance(
    string              NumBord,
    string              CodeCentre,
    string?             Organisme,
    decimal             Du,
    decimal             Vire,
    decimal?            MontantPaye,
    DateOnly?           DateReference,
    string              SourceDate,
    int?                AgeJours,
    string              Verdict,
    string              ResumeCnas,
    DateTimeOffset?     InterrogeLe)
{
    /// <summary>
    /// Combien CNAS annonce de moins que ce qui a été facturé — ce que représente la
    /// colonne « Ecart Rejet Chifa ». Ce n'est pas un champ renvoyé par CNAS : il se
    /// calcule, mais mérite d'apparaître partout où l'on parle d'un bordereau rejeté.
    /// </summary>
    public decimal? Rejet => Verdict == "Paye" && MontantPaye is { } m && Du - m > 0
        ? Du - m
        : null;
}
