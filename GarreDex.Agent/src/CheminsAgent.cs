/*
 * Computes every path the agent uses under a single root: the machine-wide common application data
 * folder, or the test folder when DossierDeTest is set. Assurer creates the root and its secure
 * subfolder on every call. On Windows it locks their ACLs at most once per process and skips the
 * lock entirely when a test folder is set.
 */
namespace GarreDex.Agent;

/// <summary>
/// Où l'agent range ses fichiers sur un poste.
/// <para>
/// Meilleur effort, pas une protection de haut niveau : l'agent s'exécute
/// au rang SYSTEM et peut toujours relire un secret qu'il a mis quelque part.
/// </para>
/// </summary>
public static class CheminsAgent
{
    /// <summary>
    /// Set before Verrouiller runs, so the lock is attempted at most once per process even if it
    /// throws; later calls to Assurer only create folders.
    /// </summary>
    private static bool _verrouPose;

    /// <summary>Coutures de test : on lit et écrit dans un dossier à soi, sans droits particuliers.</summary>
    public static string? DossierDeTest { get; set; }

    /// <summary>
    /// Evaluated on each access, so setting DossierDeTest redirects every path derived from Racine
    /// immediately.
    /// </summary>
    public static string Racine => DossierDeTest ?? RacineDuPoste;
    public static string Secure => Path.Combine(Racine, "secure");
    public static string Reglages => Path.Combine(Racine, "agent.json");
    public static string Cache => Path.Combine(Racine, "cache.db");
    public static string Journal => Path.Combine(Racine, "agent.log");

    public static string CleAgent => Path.Combine(Secure, "agent-cle.dat");
    public static string SecretChifa => Path.Combine(Secure, "chifa-db.dat");

    /// <summary>Le secret du miroir de la portail.</summary>
    public static string SecretChifaPortail => Path.Combine(Secure, "chifa-db-portail.dat");

    /// <summary>Jeton et URL de la portail.</summary>
    public static string LiaisonPortail => Path.Combine(Secure, "portail-agent.dat");

    /// <summary>L'annuaire des postes, rangé dans <c>secure</c>.</summary>
    public static string Annuaire => Path.Combine(Secure, "annuaire.db");

    /// <summary>
    /// Crée les dossiers et verrouille les ACL de la racine et de <c>secure</c>.
    /// Les coutures de test se passent du verrou.
    /// </summary>
    public static void Assurer()
    {
        Directory.CreateDirectory(Racine);
        Directory.CreateDirectory(Secure);

        // Folder creation above runs every time, because CreateDirectory leaves existing folders
        // untouched; only the locking is guarded.
        if (DossierDeTest is not null || _verrouPose)
            return;
        _verrouPose = true;

        if (OperatingSystem.IsWindows())
            Verrouiller();
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static void Verrouiller()
    {
        // La racine n'est pas non plus un bac à sable : l'héritage des dossiers racine des
        // volumes accorde aux utilisateurs des droits d'écriture, donc un agent.json ou un
        // cache.db y serait à la merci du premier venu.
        VerrouDossier.Poser(Racine, lectureUtilisateurs: true);
        // The root is locked first and then secure, with users' read access granted on the root
        // and withheld on secure.
        VerrouDossier.Poser(Secure, lectureUtilisateurs: false);
    }

    /// <summary>
    /// Computed once, when the type is initialized, and used only when no test folder is set.
    /// </summary>
    private static readonly string RacineDuPoste = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "GarreDex");
}
