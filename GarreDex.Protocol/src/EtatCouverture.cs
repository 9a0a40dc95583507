namespace GarreDex.Protocol;

/// <summary>
/// Coverage states, with Inconnue as the default value 0.
/// </summary>
public enum EtatCouverture
{
    Inconnue,
    Couvert,
    BientotFini,
    Echue,
}
