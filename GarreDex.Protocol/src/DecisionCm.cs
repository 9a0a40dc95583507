namespace GarreDex.Protocol;

/// <summary>
/// CM decision states, with Attente as the default value 0.
/// </summary>
public enum DecisionCm
{
    Attente,
    Accord,
    AccordPartiel,
    Rejet,
    Convocation,
    Inconnue,
}
