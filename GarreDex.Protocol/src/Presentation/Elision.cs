/*
 * Joins a short French word to the next one. When that word starts with a vowel, an accented vowel
 * or y, the last letter of the linking word is replaced by an apostrophe. A blank word gives the
 * linking word alone.
 */
namespace GarreDex.Protocol.Presentation;

/// <summary>
/// Élision d'un petit mot devant une voyelle : « de officine » devient « d'officine ».
/// </summary>
public static class Elision
{
    private const string Voyelles = "aàâeéèêëiîïoôuùûüy";

    public static string De(string? mot) => Devant("de", mot);

    public static string Que(string? mot) => Devant("que", mot);

    public static string Le(string? mot) => Devant("le", mot);

    public static string La(string? mot) => Devant("la", mot);

    /// <summary>
    /// La liaison suivie du mot, élidée si le mot commence par une voyelle ;
    /// la liaison seule si le mot est vide.
    /// </summary>
    public static string Devant(string liaison, string? mot)
    {
        if (string.IsNullOrWhiteSpace(mot))
            return liaison;

        if (!CommenceParUneVoyelle(mot))
            return liaison + " " + mot;

        // Example: "de" and "Officine" give "d'Officine". The first letter is lowered invariantly
        // only for the vowel test; the word itself keeps its case.
        return liaison.Substring(0, liaison.Length - 1) + "'" + mot;
    }

    public static bool CommenceParUneVoyelle(string? mot)
    {
        return mot is { Length: > 0 } && Voyelles.Contains(char.ToLowerInvariant(mot[0]));
    }
}
