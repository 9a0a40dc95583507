/*
 * Agrees a French noun with a count. Integer counts from -1 to 1 keep the singular, and so do
 * decimal quantities strictly between -2 and 2. Any other count takes the given plural, or the
 * singular plus "s".
 */
namespace GarreDex.Protocol.Presentation;

/// <summary>
/// Accord d'un nom avec un nombre, à la française : le singulier vaut de -1 à 1.
/// </summary>
public static class Accord
{
    /// <summary>Le nombre suivi du nom accordé, par exemple « 3 patients ».</summary>
    public static string Nom(int combien, string singulier, string? pluriel = null)
    {
        return $"{combien} {Mot(combien, singulier, pluriel)}";
    }

    /// <summary>Le mot seul, accordé au nombre entier donné.</summary>
    public static string Mot(int combien, string singulier, string? pluriel = null)
    {
        if (combien is >= -1 and <= 1)
            return singulier;

        return pluriel ?? singulier + "s";
    }

    /// <summary>Le mot seul, accordé à une quantité décimale : singulier strictement entre -2 et 2.</summary>
    public static string Mot(decimal combien, string singulier, string? pluriel = null)
    {
        // Example: 1.5 stays singular, while 2 and -2 take the plural.
        if (combien > -2m && combien < 2m)
            return singulier;

        return pluriel ?? singulier + "s";
    }
}
