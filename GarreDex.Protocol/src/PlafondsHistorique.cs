namespace GarreDex.Protocol;

/// <summary>
/// Holds the cap of 200 patient history lines.
/// </summary>
public static class PlafondsHistorique
{
    public const int LignesPatient = 200;
}
