namespace GarreDex.Protocol;

/// <summary>
/// Paying-body codes whose names are the strings TextesCreances.Organisme turns into labels.
/// </summary>
public enum Organisme
{
    Cnas,
    Casnos,
    HorsChifa,
    Inconnu,
}
