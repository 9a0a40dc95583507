/*
 * Wraps a markup string in a read-only struct whose only constructor is private, so fragments come
 * only from its static factories. Texte encodes text, Litteral keeps markup unchanged, and Balise,
 * Vide, Suite, Chaque and Si combine fragments. Attribute values are always encoded, while tag
 * names, attribute names and Litteral content are inserted as given. A fragment exposes its markup
 * through ToString, so appending or interpolating Html values joins markup that is already built
 * without encoding it a second time.
 */
using System.Text;

namespace GarreDex.Agent;

/// <summary>
/// Du HTML que <b>l'outil sait être échappé</b>. L'outil n'appelle jamais <c>Html.Raw</c> sur une
/// valeur venue du service, du cache ou d'une base — il passe par ici, partout où il construit du
/// markup à la main. Un champ de la base ne peut donc pas entrer sans être encodé.
///
/// <list type="bullet">
///   <item><see cref="Echapper"/> encode <c>&amp;</c>, <c>&lt;</c> et <c>&gt;</c>, plus les
///         guillemets dans un attribut : une balise dans une valeur reste du texte ;</item>
///   <item>aucune valeur extérieure n'entre autrement que par <see cref="Echapper"/> ;</item>
///   <item>le balisage fixe de l'outil passe par <see cref="Litteral"/>.</item>
/// </list>
/// </summary>
public readonly struct Html
{
    /// <summary>
    /// Null in a default struct value; ToString turns that into an empty string.
    /// </summary>
    private readonly string _rendu;

    private Html(string rendu) => _rendu = rendu;

    /// <summary>Le fragment vide.</summary>
    public static Html Rien => new(string.Empty);

    /// <summary>Une valeur montrée telle quelle : <b>tout</b> l'encodage passe ici.</summary>
    public static Html Texte(string? valeur) => new(Echapper(valeur, pourAttribut: false));

    /// <summary>
    /// Du balisage <b>fixe, écrit dans le code de l'outil</b>. Jamais une valeur qui vient du
    /// service, du cache ou d'un fichier.
    /// </summary>
    public static Html Litteral(string? balisage) => new(balisage ?? string.Empty);

    /// <summary>Une balise faite de morceaux eux-mêmes encodables.</summary>
    public static Html Balise(string nom, Html contenu, params (string Nom, string Valeur)[] attributs)
        => new($"<{nom}{Attributs(attributs)}>{contenu}</{nom}>");

    /// <summary>Une balise vide (<c>&lt;br&gt;</c>, <c>&lt;input&gt;</c>…).</summary>
    public static Html Vide(string nom, params (string Nom, string Valeur)[] attributs)
        => new($"<{nom}{Attributs(attributs)}>");

    /// <summary>Des morceaux collés à la suite, dans l'ordre.</summary>
    public static Html Suite(params Html[] morceaux)
    {
        // StringBuilder.Append(object) calls ToString on each fragment, so the pieces are joined
        // as markup, not encoded again.
        var b = new StringBuilder();
        foreach (var morceau in morceaux) b.Append(morceau);
        return new Html(b.ToString());
    }

    /// <summary>Un morceau par élément, collés à la suite.</summary>
    public static Html Chaque<T>(IEnumerable<T> elements, Func<T, Html> rendu)
    {
        ArgumentNullException.ThrowIfNull(elements);
        ArgumentNullException.ThrowIfNull(rendu);
        var b = new StringBuilder();
        foreach (var element in elements) b.Append(rendu(element));
        return new Html(b.ToString());
    }

    /// <summary>Le morceau rendu si la condition est vraie, rien sinon.</summary>
    public static Html Si(bool condition, Func<Html> rendu)
    {
        // The callback runs only when the condition holds, so nothing is rendered otherwise.
        ArgumentNullException.ThrowIfNull(rendu);
        return condition ? rendu() : Rien;
    }

    /// <summary>Le markup, tel quel : il a été assemblé dans le fragment, déjà encodé morceau par morceau.</summary>
    public override string ToString() => _rendu ?? string.Empty;

    private static string Attributs((string Nom, string Valeur)[] attributs)
    {
        // A null or empty attribute list gives an empty string, so the tag gets no trailing space.
        if (attributs is not { Length: > 0 }) return string.Empty;
        var b = new StringBuilder();
        // Each attribute adds a space, its name as given, and a double-quoted value encoded for
        // attributes; for example, title with the value a"b gives title="a&quot;b".
        foreach (var (nom, valeur) in attributs)
            b.Append(' ').Append(nom).Append("=\"").Append(Echapper(valeur, pourAttribut: true)).Append('"');
        return b.ToString();
    }

    private static string Echapper(string? valeur, bool pourAttribut)
    {
        // Null and empty input both give empty output.
        if (string.IsNullOrEmpty(valeur)) return string.Empty;
        var b = new StringBuilder(valeur.Length);
        foreach (var c in valeur)
        {
            switch (c)
            {
                case '&': b.Append("&amp;"); break;
                case '<': b.Append("&lt;"); break;
                case '>': b.Append("&gt;"); break;
                // Quotes are encoded only in attribute mode: in text, Texte("<b>'") gives
                // &lt;b&gt; followed by the apostrophe unchanged.
                case '"' when pourAttribut: b.Append("&quot;"); break;
                case '\'' when pourAttribut: b.Append("&#39;"); break;
                default: b.Append(c); break;
            }
        }
        return b.ToString();
    }
}
