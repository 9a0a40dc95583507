/*
 * Turns a claim slip into the wording and theme colour keys that desk and phone share. Organisme
 * maps the protocol code to its label. Verdict puts that label before a payment status line and
 * picks its colour key. Age builds the age sentence from the day count and the reference date.
 * Verdict and Age both throw on a null slip.
 */
namespace GarreDex.Protocol.Presentation;

/// <summary>
/// Un texte accompagné de la couleur qu'il doit prendre chez le receveur, désignée par
/// son nom et non par une valeur : le serveur comme le téléphone connaissent les mêmes
/// clés du thème M3. Cela garde le formatage métier dans la bibliothèque partagée sans
/// y faire dépendre l'interface.
/// </summary>
public sealed record TexteColore(string Texte, string CleCouleur);

/// <summary>
/// Les textes des créances : le résumé « non payé », « payé, X rejetés », les âges
/// parlants et leurs teintes ne doivent pas différer entre le PC et le téléphone. La
/// règle vit dans la bibliothèque partagée, sans rien savoir de l'interface.
/// </summary>
public static class TextesCreances
{
    /// <summary>
    /// Les codes du protocole (Cnas/Casnos/HorsChifa) deviennent leur libellé affiché.
    /// </summary>
    public static string Organisme(string organisme) => organisme switch
    {
        "Cnas" => "CNAS",
        "Casnos" => "CASNOS",
        "HorsChifa" => "Hors CHIFA",
        _ => "Organisme inconnu",
    };

    /// <summary>
    /// Matches the verdict string against VerdictPaiement member names. Inconnu, and any string no
    /// arm knows, falls to the last arm: it reads as not yet checked, never as a refusal.
    /// </summary>
    public static TexteColore Verdict(BordereauCreance bordereau)
    {
        ArgumentNullException.ThrowIfNull(bordereau);

        // La nature du bordereau reste visible (« CNAS — non payé ») : un bordereau
        // Hors CHIFA ne doit pas livrer son statut sans qu'on sache de quoi il s'agit.
        var prefixe = Organisme(bordereau.Organisme);
        // A blank summary adds nothing; otherwise it follows a middle dot. For example, Cnas with
        // NonPaye and an empty summary gives « CNAS — non payé » under M3Error.
        var detail = string.IsNullOrWhiteSpace(bordereau.ResumeCnas)
            ? "" : $" · {bordereau.ResumeCnas}";

        // The Paye arm with a non-null Rejet must stay above plain Paye, or rejected amounts would
        // never show. SansObjet leaves out the summary.
        return bordereau.Verdict switch
        {
            nameof(VerdictPaiement.NonPaye) => new TexteColore($"{prefixe} — non payé{detail}", "M3Error"),
            nameof(VerdictPaiement.Paye) when bordereau.Rejet is { } refuses
                => new TexteColore($"{prefixe} — payé, {Formats.Dinars(refuses)} rejetés{detail}", "M3Avertissement"),
            nameof(VerdictPaiement.Paye) => new TexteColore($"{prefixe} — payé{detail}", "M3Primary"),
            nameof(VerdictPaiement.SansObjet) => new TexteColore($"{prefixe} — hors du suivi CNAS", "M3OnSurfaceVariant"),
            _ => new TexteColore($"{prefixe} — pas encore vérifié", "M3Avertissement"),
        };
    }

    public static string Age(BordereauCreance bordereau)
    {
        ArgumentNullException.ThrowIfNull(bordereau);
        // A null day count returns at once, and the date and source are then ignored.
        if (bordereau.AgeJours is not { } jours)
        {
            return "Sans date exploitable";
        }

        // Only DerniereFacture reads as last invoice; Cloture and Aucune both read as closing.
        var type = bordereau.SourceDate == SourceDateCreance.DerniereFacture.ToString()
            ? "dernière facture"
            : "clôture";
        // A missing reference date prints « ? » while the day count still shows.
        var date = bordereau.DateReference is { } dateRef ? Formats.Jour(dateRef) : "?";

        return $"{Significations.Duree(jours)} ({jours} j, depuis la {type} du {date})";
    }
}
