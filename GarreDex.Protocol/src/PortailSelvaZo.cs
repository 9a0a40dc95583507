/*
 * Holds the public account portal contract: account page addresses built on one default base, a
 * minimum password length, account type codes, API routes under /api/selvazo/v1, and the reason
 * codes the portal returns. Every member is a constant, so its value is copied into each assembly
 * that uses it at compile time. A change takes effect there only after that assembly is
 * recompiled.
 */
namespace GarreDex.Protocol;

/// <summary>
/// Le portail public SelvaZo : inscription et connexion des officines SelvaZo.
/// Distinct de <see cref="Protocole.Routes.Hub"/>/<see cref="Protocole.Routes.Requete"/>
/// (le pont déjà appairé d'une officine).
/// </summary>
/// <remarks>
/// Les chaînes des raisons sont le contrat : une version plus récente du portail n'empêche
/// pas une application plus ancienne d'afficher un message correct pour elles.
/// </remarks>
public static class PortailSelvaZo
{
    /// <summary>L'adresse du portail public, par défaut dans l'application.</summary>
    public const string UrlParDefaut = "https://soldavo-dz.com";

    /// <summary>Les pages du compte, ouvertes depuis l'application.</summary>
    public const string PageCompte = UrlParDefaut + "/compte/selvazo";

    /// <summary>
    /// Joined to UrlParDefaut at compile time, like PageCompte and PageMotDePasseOublie, so
    /// changing the base changes all three.
    /// </summary>
    public const string PageInscription = UrlParDefaut + "/compte/inscription-selvazo";

    public const string PageMotDePasseOublie = UrlParDefaut + "/compte/mot-de-passe-oublie";

    /// <summary>La longueur minimale d'un mot de passe.</summary>
    public const int MotDePasseMin = 10;

    /// <summary>
    /// Lowercase account type codes without separators, unlike the hyphenated protocol codes.
    /// </summary>
    public static class TypesCompte
    {
        public const string SelvaZo = "selvazo";

        public const string SuperPharm = "superpharm";
    }

    /// <summary>
    /// Relative paths under one versioned prefix; unlike Protocole.Routes, none of them takes a
    /// placeholder.
    /// </summary>
    public static class Routes
    {
        public const string Inscription = "/api/selvazo/v1/inscription";
        public const string RenvoyerConfirmation = "/api/selvazo/v1/renvoyer-confirmation";
        public const string Connexion = "/api/selvazo/v1/connexion";
        public const string Rafraichir = "/api/selvazo/v1/rafraichir";
        public const string Deconnexion = "/api/selvazo/v1/deconnexion";
        public const string Moi = "/api/selvazo/v1/moi";
        public const string Officine = "/api/selvazo/v1/officine";
        public const string Supprimer = "/api/selvazo/v1/compte/supprimer";
    }

    /// <summary>
    /// Reason codes in snake_case. Each is compared as an exact string, so renaming one would leave
    /// older apps without the right message for it.
    /// </summary>
    public static class Raisons
    {
        public const string RequeteInvalide = "requete_invalide";
        public const string EmailDejaUtilise = "email_deja_utilise";
        public const string IdentifiantsInvalides = "identifiants_invalides";
        public const string CompteVerrouille = "compte_verrouille";

        /// <summary>
        /// Le mot de passe est juste mais l'adresse n'est pas confirmée.
        /// </summary>
        public const string EmailNonConfirme = "email_non_confirme";
        public const string MotDePasseAChanger = "mot_de_passe_a_changer";
        public const string CompteNonAdmis = "compte_non_admis";
        public const string JetonInvalide = "jeton_invalide";
        public const string SuppressionImpossible = "suppression_impossible";

        /// <summary>
        /// Le compte attend encore son admission.
        /// </summary>
        public const string CompteEnAttente = "compte_en_attente";
    }
}
