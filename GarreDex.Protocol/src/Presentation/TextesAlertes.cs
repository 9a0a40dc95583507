/*
 * Maps an alert type string to an icon key, which Icones.ParCle later resolves. It also maps the
 * type to the screen route the alert opens and to a plural family label, and maps a severity
 * string to a colour key. Unknown types give "generique", no route and no family. Any severity
 * other than the two named ones, null included, gets the green key.
 */
namespace GarreDex.Protocol.Presentation;

/// <summary>
/// Icône, destination, famille et couleur des alertes, selon leur type.
/// </summary>
public static class TextesAlertes
{
    public static string CleIcone(string? type)
    {
        return type switch
        {
            "avis-cm" => "controle-medical",
            "cm-sans-reponse" => "attente",
            "bordereau-paye" => "paiement",
            "creance-agee" => "anciennete",
            "droits-expirent" => "droits-expirent",
            "chifa-perime" => "mises-a-jour",
            "rupture-non-transmise" => "rupture",
            "poste-muet" => "poste-muet",
            "base-ouverte" => "base-ouverte",
            "annuaire-non-sauvegarde" => "sauvegarde",
            _ => "generique",
        };
    }

    /// <summary>
    /// L'écran vers lequel mène une alerte ; rien si elle n'en a pas, ou s'il
    /// lui manque l'argument qui le désigne.
    /// </summary>
    public static string? Destination(string? type, string? argument)
    {
        // The argument is trimmed, and null counts as empty. It is then escaped with
        // Uri.EscapeDataString before going into the query string, so a space or '&' inside it
        // cannot break the parameter. Example: "avis-cm" with " 12 " gives "avis-cm?facture=12".
        var arg = (argument ?? string.Empty).Trim();

        switch (type)
        {
            case "avis-cm":
                if (arg.Length > 0)
                    return "avis-cm?facture=" + Uri.EscapeDataString(arg);
                break;
            // This type needs no argument and always opens the control screen. The cases that use
            // break return null when their argument is blank.
            case "cm-sans-reponse":
                return "controle-medical";
            case "bordereau-paye":
            case "creance-agee":
                if (arg.Length > 0)
                    return "bordereau?bordereau=" + Uri.EscapeDataString(arg);
                break;
        }

        return null;
    }

    public static string? Famille(string? type)
    {
        return type switch
        {
            "avis-cm" => "avis du contrôle médical",
            "cm-sans-reponse" => "demandes de contrôle médical sans réponse",
            "bordereau-paye" => "bordereaux réglés",
            "creance-agee" => "créances âgées",
            "droits-expirent" => "droits qui arrivent à échéance",
            "chifa-perime" => "listes CHIFA périmées",
            "rupture-non-transmise" => "ruptures non transmises",
            "poste-muet" => "pertes de contact avec le poste",
            "base-ouverte" => "bases CHIFA ouvertes sans mot de passe",
            "annuaire-non-sauvegarde" => "annuaires non sauvegardés",
            _ => null,
        };
    }

    public static string CleCouleurGravite(string? gravite)
    {
        return gravite switch
        {
            "critique" => ClesCouleurs.Grave,
            "attention" => ClesCouleurs.Avertissement,
            _ => ClesCouleurs.Bon,
        };
    }
}
