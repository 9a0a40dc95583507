/*
 * Single-character status codes for invoices and batches. Helpers flag cancelled or rejected
 * invoices, label batch states and tell whether an invoice is closed.
 */
namespace GarreDex.Protocol;

/// <summary>
/// Les codes d'état de la Porte Chifa, portés par les <c>fact.Etat</c> et
/// <c>bord.Etat</c> du flux Liste-Factures. Un caractère chacun.
/// </summary>
public static class EtatsChifa
{
    public const char FactureFacturee = 'F';
    public const char FactureValidee = 'V';
    public const char FactureCloturee = 'C';
    public const char FactureAnnulee = 'A';
    public const char FactureRejetee = 'R';

    public const char BordereauOuvert = 'O';
    /// <summary>
    /// Same letter as FactureCloturee; the helpers take a bare char, so the caller decides which
    /// family it belongs to.
    /// </summary>
    public const char BordereauCloture = 'C';
    public const char BordereauVire = 'V';

    /// <summary>
    /// Only cancelled and rejected count; null and every other letter count as normal.
    /// </summary>
    public static bool FactureAnormale(char? etat) => etat is 'A' or 'R';

    public static string? LibelleFactureSiAnormal(char? etat) => etat switch
    {
        'A' => "Annulée",
        'R' => "Rejetée",
        _ => null
    };

    /// <summary>
    /// Unknown letters are shown as themselves and null as a dash, so this never returns null.
    /// </summary>
    public static string LibelleBordereau(char? etat) => etat switch
    {
        'O' => "Ouvert",
        'C' => "Clôturé",
        'V' => "Viré",
        null => "—",
        _ => etat.Value.ToString()
    };

    // Une créance ne se constitue que sur une facture clôturée.
    public static bool CreancePossible(char? etat) => etat == 'C';
}
