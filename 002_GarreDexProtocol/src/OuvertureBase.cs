namespace GarreDex.Protocol;

/// <summary>
/// Database exposure states from Protegee to OuverteAuReseau; Inconnue is the default.
/// </summary>
public enum OuvertureBase
{
    Inconnue,
    Protegee,
    OuverteEnLocal,
    OuverteAuReseau,
}
