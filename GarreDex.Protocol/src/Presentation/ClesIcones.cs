namespace GarreDex.Protocol.Presentation;

/// <summary>
/// Les clés des signes convenus, partagées entre le portail et le téléphone, qui en
/// tirent chacun le texte de l'icône.
/// </summary>
public static class ClesIcones
{
    /// <summary>
    /// Ne décrit rien : une icône doit toujours avoir un texte, celui-ci est le repli.
    /// </summary>
    public const string Generique = "generique";

    /// <summary>Une prescription examinée ou en attente de l'examen.</summary>
    public const string ControleMedical = "controle-medical";

    public const string Attente = "attente";

    /// <summary>Un bordereau sous l'angle du paiement.</summary>
    public const string Paiement = "paiement";

    public const string Anciennete = "anciennete";

    public const string DroitsExpirent = "droits-expirent";

    public const string MisesAJour = "mises-a-jour";

    public const string Rupture = "rupture";

    public const string PosteMuet = "poste-muet";

    public const string BaseOuverte = "base-ouverte";

    public const string Sauvegarde = "sauvegarde";

    /// <summary>La fidélité d'un prescripteur, pas une étoile de notation.</summary>
    public const string Fidelite = "fidelite";

    public const string Concentration = "concentration";

    public const string Renouvellements = "renouvellements";

    public const string Ordonnances = "ordonnances";

    public const string Du = "du";

    public const string Attendu = "attendu";

    public const string PasRevenu = "pas-revenu";

    /// <summary>L'action de téléphoner.</summary>
    public const string Appeler = "appeler";

    /// <summary>Une liste de bénéficiaires.</summary>
    public const string Patients = "patients";

    public const string Tendance = "tendance";
}
