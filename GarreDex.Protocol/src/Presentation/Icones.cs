/*
 * Holds the icon font family name and its glyph code points, one per screen or alert kind. ParCle
 * maps the hyphenated keys produced by TextesAlertes.CleIcone and by the Conclusion records of
 * SyntheseRenouvellements to these glyphs. Any key it does not list, null included, falls back to
 * Generique. Several glyphs, such as Officine, Recherche or Scanner, have no key in ParCle.
 */
namespace GarreDex.Protocol.Presentation;

/// <summary>
/// Glyphes de la police d'icônes, et leur correspondance avec les clés d'icône.
/// </summary>
public static class Icones
{
    public const string Police = "Icones";

    public const string Officine = "\uE0F5";
    public const string Creances = "\uE204";
    public const string Alertes = "\uE059";
    public const string Patients = "\uE1A4";
    public const string Catalogue = "\uE3BD";
    public const string Jour = "\uE2B9";
    public const string Mois = "\uE2A3";
    public const string Bordereaux = "\uE3D3";
    public const string Ordonnances = "\uE45F";
    public const string ControleMedical = "\uE2F1";
    public const string Activite = "\uE191";
    public const string MisesAJour = "\uE145";
    public const string Equivalents = "\uE146";
    public const string Recherche = "\uE151";
    public const string Historique = "\uE1F5";
    public const string Droits = "\uE1FF";
    public const string Anciennete = "\uE304";
    public const string Du = "\uE5B8";
    public const string Renouvellements = "\uE411";
    public const string Attendu = "\uE2B7";
    public const string PasRevenu = "\uE46D";
    public const string Telephone = "\uE133";
    public const string Appeler = "\uE134";
    public const string Avertissement = "\uE193";
    public const string Insuline = "\uE2F2";
    public const string Scanner = "\uE258";
    public const string Attente = "\uE296";
    public const string Paiement = "\uE052";
    public const string DroitsExpirent = "\uE1FE";
    public const string Rupture = "\uE129";
    public const string PosteMuet = "\uE45D";
    public const string BaseOuverte = "\uE10C";
    public const string Sauvegarde = "\uE14D";
    public const string Fidelite = "\uE2D7";
    public const string Concentration = "\uE06B";
    public const string Generique = "\uE44F";

    /// <summary>Le glyphe d'une clé d'icône ; le glyphe générique si la clé est inconnue.</summary>
    public static string ParCle(string? cle)
    {
        // Keys match exactly and case-sensitively. The "generique" key returned by
        // TextesAlertes.CleIcone lands in the default arm, which gives the same glyph. "tendance"
        // is the one key that does not share its constant's name: it maps to Activite.
        return cle switch
        {
            "controle-medical" => ControleMedical,
            "attente" => Attente,
            "paiement" => Paiement,
            "anciennete" => Anciennete,
            "droits-expirent" => DroitsExpirent,
            "mises-a-jour" => MisesAJour,
            "rupture" => Rupture,
            "poste-muet" => PosteMuet,
            "base-ouverte" => BaseOuverte,
            "sauvegarde" => Sauvegarde,
            "fidelite" => Fidelite,
            "concentration" => Concentration,
            "renouvellements" => Renouvellements,
            "ordonnances" => Ordonnances,
            "du" => Du,
            "attendu" => Attendu,
            "pas-revenu" => PasRevenu,
            "appeler" => Appeler,
            "patients" => Patients,
            "tendance" => Activite,
            _ => Generique,
        };
    }
}
