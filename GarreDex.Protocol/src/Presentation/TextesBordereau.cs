/*
 * Chooses the status text and colour key of a claim-batch line from whether the payment journal is
 * published. Before publication every line reads as pending in the neutral colour and has no rule
 * colour. After publication, rejection is checked first, then a partially reimbursed payment, then
 * plain payment.
 */
namespace GarreDex.Protocol.Presentation;

/// <summary>
/// État affiché d'une ligne de bordereau, selon que le journal de paiement est publié ou non.
/// </summary>
public static class TextesBordereau
{
    public static TexteColore Etat(LigneBordereau ligne, bool journalPublie)
    {
        ArgumentNullException.ThrowIfNull(ligne);

        if (!journalPublie)
            return new TexteColore("En attente de traitement", ClesCouleurs.Neutre);

        if (ligne.Rejetee)
            return new TexteColore("Rejetée — non payée par la CNAS", ClesCouleurs.Grave);

        // The partial-payment text needs at least one centime unreimbursed and a known Paye. A
        // null Paye falls through to plain "Payée".
        if (ligne.NonRembourse >= SyntheseBordereau.CentimeUtile && ligne.Paye is decimal paye)
            return new TexteColore($"Payée {Formats.Dinars(paye)} — {Formats.Dinars(ligne.NonRembourse)} non remboursés", ClesCouleurs.Bon);

        return new TexteColore("Payée", ClesCouleurs.Bon);
    }

    /// <summary>La couleur du filet de la ligne ; rien tant que le journal n'est pas publié.</summary>
    public static string? CleCouleurFilet(LigneBordereau ligne, bool journalPublie)
    {
        ArgumentNullException.ThrowIfNull(ligne);

        if (!journalPublie)
            return null;

        return ligne.Rejetee ? ClesCouleurs.Grave : ClesCouleurs.Bon;
    }
}
