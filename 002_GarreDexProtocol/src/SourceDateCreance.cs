/*
 * Reference date sources. TextesCreances.Age labels every value other than DerniereFacture as
 * closing, Aucune included.
 */
namespace GarreDex.Protocol;

/// <summary>
/// Une clôture vaut mieux qu'une date de facture ; sans elle, la dernière facture est
/// la référence.
/// </summary>
public enum SourceDateCreance
{
    Aucune,
    Cloture,
    DerniereFacture,
}
