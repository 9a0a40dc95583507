/*
 * Routes and size limits shared by both ends of the link; the deposit threshold of 262144 bytes
 * sits below the hub cap of 1048576.
 */
namespace GarreDex.Protocol;

/// <summary>Routes et bornes communes aux deux côtés du lien.</summary>
public static class Protocole
{
    public const int Version = 1;

    /// <summary>
    /// Au-dessus de ce poids, une réponse passe par le dépôt HTTP plutôt que par le hub.
    /// </summary>
    public const int SeuilDepotOctets = 256 * 1024;

    /// <summary>Le plafond d'un message du hub.</summary>
    public const long TailleMaxMessageHub = 1024 * 1024;

    public static class Routes
    {
        public const string Hub = "/hub/officine";
        public const string Requete = "/api/v1/requete";
        public const string Appairage = "/api/v1/appairage";
        /// <summary>
        /// Appends the correlation id as it is, so « abc » gives /api/v1/depot/abc.
        /// </summary>
        public static string Depot(string correlationId) => "/api/v1/depot/" + correlationId;
        /// <summary>
        /// Holds a {0} slot for string formatting, unlike Depot, which builds its path itself.
        /// </summary>
        public const string EnLigne = "/api/v1/officine/{0}/en-ligne";
    }
}
