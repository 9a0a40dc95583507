namespace GarreDex.Protocol;

/// <summary>
/// Renewal states, with Aucun as the default value 0.
/// </summary>
public enum EtatRenouvellement
{
    Aucun,
    AVenir,
    EnRetard,
}
