namespace GarreDex.Protocol;

/// <summary>
/// Claim age brackets MoinsDe30 to PlusDe90, with Indatable kept as a separate case.
/// </summary>
public enum TrancheAnciennete
{
    MoinsDe30,
    De31a60,
    De61a90,
    PlusDe90,
    Indatable,
}
