/*
 * Names the four theme colour keys that the interface resolves; the presentation classes return
 * these strings rather than colours. EstNeutre compares ordinally, so null or a differently cased
 * key is not neutral.
 */
namespace GarreDex.Protocol.Presentation;

/// <summary>
/// Clés des couleurs du thème, telles que l'interface les résout.
/// </summary>
public static class ClesCouleurs
{
    public const string Bon = "M3Primary";
    public const string Avertissement = "M3Avertissement";
    public const string Grave = "M3Error";
    public const string Neutre = "M3OnSurfaceVariant";

    /// <summary>Vrai si la clé est celle de la couleur neutre.</summary>
    public static bool EstNeutre(string? cleCouleur)
    {
        return string.Equals(cleCouleur, Neutre, StringComparison.Ordinal);
    }
}
