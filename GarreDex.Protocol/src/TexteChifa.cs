/*
 * Normalises whitespace in a text field. Null or blank input gives the empty string. Otherwise the
 * text is trimmed, and it is rebuilt only when two whitespace characters sit next to each other or
 * a whitespace character is not a plain space. Each run of whitespace then becomes one plain space,
 * a lone tab or newline between two words included. Casing and Unicode form are left exactly as
 * received.
 */
namespace GarreDex.Protocol;

/// <summary>
/// Mise en forme d'un champ de la base CHIFA avant son stockage.
///
/// <para>Une seule règle : <b>ne garder que les espaces utiles</b>. Les espaces
/// de tête et de queue sont retirés, et toute suite d'espaces au milieu — y
/// compris tabulations et retours de ligne — se réduit à <b>un seul espace</b>.</para>
///
/// <para><b>Sans calcul culturel.</b> La casse du texte reçu fait foi et n'est
/// pas retouchée, et l'on n'entre pas dans la normalisation Unicode. L'unité
/// retenue est celle de <see cref="char.IsWhiteSpace(char)"/>, qui couvre
/// l'espace, la tabulation et les retours de ligne.</para>
/// </summary>
public static class TexteChifa
{
    /// <summary>
    /// Retire les espaces de trop : ce qui est vide donne <c>string.Empty</c>,
    /// et le reste voit chaque suite d'espaces ramenée à un seul.
    /// </summary>
    public static string Resserrer(string? texte)
    {
        if (string.IsNullOrWhiteSpace(texte))
            return string.Empty;

        // Trim strips leading and trailing characters that char.IsWhiteSpace recognises, so the
        // run check below only sees inner whitespace.
        var brut = texte.Trim();

        // Rien à retoucher : la plupart des désignations arrivent déjà propres,
        // et l'on n'a pas de raison de reconstruire chacune d'elles.
        if (!ContientUneSuiteDEspaces(brut))
            return brut;

        var resultat = new System.Text.StringBuilder(brut.Length);
        // Whitespace is buffered and only written when the next non-whitespace character arrives.
        // For example, "a \t b" becomes "a b", and a trailing run would write nothing.
        var aDesEspacesEnTampon = false;

        foreach (var c in brut)
        {
            if (char.IsWhiteSpace(c))
            {
                aDesEspacesEnTampon = true;
                continue;
            }

            // L'espace n'est porté que s'il sépare deux mots : jamais en tête,
            // et un seul pour toute une suite d'espaces.
            if (aDesEspacesEnTampon && resultat.Length > 0)
                resultat.Append(' ');
            aDesEspacesEnTampon = false;

            resultat.Append(c);
        }

        return resultat.ToString();
    }

    private static bool ContientUneSuiteDEspaces(string texte)
    {
        // The loop starts at index 1 so that each character is compared with the one before it;
        // a trimmed text holds no whitespace at index 0. Strings of length 0 or 1 return false.
        for (var i = 1; i < texte.Length; i++)
        {
            if (char.IsWhiteSpace(texte[i]) && (texte[i] != ' ' || char.IsWhiteSpace(texte[i - 1])))
                return true;
        }

        return false;
    }
}
