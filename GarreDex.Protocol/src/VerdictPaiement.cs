/*
 * Payment verdicts whose names are the strings TextesCreances.Verdict matches; Inconnu is the
 * default 0.
 */
namespace GarreDex.Protocol;

/// <summary>
/// Rejeté n'existe pas : « inconnu » veut dire pas encore vérifié et ne doit jamais
/// s'afficher comme un refus.
/// </summary>
public enum VerdictPaiement
{
    Inconnu,
    Paye,
    NonPaye,
    SansObjet,
}
