/*
 * Locates the CHIFA_OFFICINE folder that holds CONFIG.xml by trying three sources in turn: a
 * running postgres process, a running CHIFA_OFFICINE process, then the root of each local drive.
 * The first folder found goes to Decrire, which reads three settings from CONFIG.xml and looks for
 * a pg_hba.conf under the configured PostgreSQL path. Ouverture then takes the resulting record
 * and turns that file's lines into a verdict, or Inconnue. The comment string in the record says
 * which source succeeded.
 */
using System.Diagnostics;
using System.Xml;
using System.Xml.Linq;

namespace GarreDex.Agent;

/// <summary>De quoi joindre l'installation CHIFA d'un poste : <c>Racine</c> contient
/// <c>CONFIG.xml</c>.</summary>
/// <param name="ServeurIp">L'hôte propre renseigné dans <c>CONFIG.xml</c> (null si absent).</param>
/// <param name="EstServeurChifa">True si <c>CONFIG.xml</c> désigne ce poste comme serveur CHIFA.</param>
/// <param name="PgHba">Chemin du <c>pg_hba.conf</c> ; null si absent.</param>
public sealed record InstallationChifa(
    string Racine, string? ServeurIp, bool EstServeurChifa, string? CheminPostgres, string? PgHba, string Comment);

/// <summary>
/// Identifie l'installation CHIFA du poste pour l'afficher.
/// </summary>
/// <remarks>
/// Au plus modeste d'abord : on ne fouille le disque qu'en dernier recours, et la manière dont
/// l'installation a été trouvée est toujours rapportée.
/// </remarks>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class DecouverteChifa
{
    private readonly ILogger<DecouverteChifa> journal;
    /// <summary>
    /// This one name serves two purposes: the process name that ParApplication searches for, and
    /// the folder name that ParBalayage expects at a drive root.
    /// </summary>
    private const string NomDossier = "CHIFA_OFFICINE";
    private const string NomConfig = "CONFIG.xml";

    public DecouverteChifa(ILogger<DecouverteChifa> journal) => this.journal = journal;

    public InstallationChifa? Trouver()
    {
        // The ?? chain stops at the first non-null result, so the disk scan runs only when no
        // running process led to a folder with CONFIG.xml.
        var trouve = ParPostgres() ?? ParApplication() ?? ParBalayage();
        if (trouve is null)
        {
            journal.LogWarning("Installation CHIFA introuvable sur ce poste.");
            return null;
        }
        return Decrire(trouve.Value.racine, trouve.Value.comment);
    }

    /// <summary>Le PostgreSQL de CHIFA qui tourne : c'est <c>…\CHIFA_OFFICINE\Postgres\bin\postgres.exe</c>.</summary>
    private (string racine, string comment)? ParPostgres()
    {
        foreach (var chemin in CheminsDesProcessus("postgres"))
        {
            // Climbing three levels from postgres.exe gives the grandparent of bin; if the path is
            // too short, GetDirectoryName yields null and the null propagates, so the racine check
            // rejects it.
            var bin = Path.GetDirectoryName(chemin);          // …\Postgres\bin
            var postgres = Path.GetDirectoryName(bin);        // …\Postgres
            var racine = Path.GetDirectoryName(postgres);     // …\CHIFA_OFFICINE
            // A postgres.exe outside this layout has no CONFIG.xml at that level, so the loop
            // simply moves on to the next process.
            if (racine is not null && File.Exists(Path.Combine(racine, NomConfig)))
                return (racine, "trouvé par le PostgreSQL de CHIFA en cours d'exécution");
        }
        return null;
    }

    /// <summary>…\CHIFA_OFFICINE.exe → le dossier qui le contient.</summary>
    private (string racine, string comment)? ParApplication()
    {
        foreach (var chemin in CheminsDesProcessus(NomDossier))
        {
            var dossier = Path.GetDirectoryName(chemin);
            if (dossier is not null && File.Exists(Path.Combine(dossier, NomConfig)))
                return (dossier, "trouvé par l'application CHIFA en cours d'exécution");
        }
        return null;
    }

    /// <summary>
    /// En dernier recours : un dossier <c>CHIFA_OFFICINE</c> à la racine d'un lecteur prêt,
    /// hors réseau et CD-ROM, avec son <c>CONFIG.xml</c>.
    /// </summary>
    private static (string racine, string comment)? ParBalayage()
    {
        foreach (var lecteur in DriveInfo.GetDrives())
        {
            // Drives that are not ready are skipped before RootDirectory is read, and network and
            // CD-ROM drives are never searched.
            if (!lecteur.IsReady || lecteur.DriveType is DriveType.Network or DriveType.CDRom)
                continue;
            var racine = Path.Combine(lecteur.RootDirectory.FullName, NomDossier);
            if (File.Exists(Path.Combine(racine, NomConfig)))
                return (racine, "trouvé à la racine de " + lecteur.Name);
        }
        return null;
    }

    /// <param name="nom">Sans extension.</param>
    private IEnumerable<string> CheminsDesProcessus(string nom)
    {
        Process[] processus;
        // The name is given without .exe; if listing processes fails, the sequence is empty and
        // the caller falls through to its next strategy.
        try { processus = Process.GetProcessesByName(nom); }
        catch (Exception e) when (e is InvalidOperationException or PlatformNotSupportedException) { yield break; }

        foreach (var p in processus)
        {
            string? chemin = null;
            // Reading MainModule may throw for a process the agent cannot open; that process is
            // skipped, and it is disposed in either case.
            try { chemin = p.MainModule?.FileName; }       // refusé au service hors session — toléré
            catch (Exception) { }
            finally { p.Dispose(); }
            if (!string.IsNullOrEmpty(chemin))
                yield return chemin;
        }
    }

    private InstallationChifa Decrire(string racine, string comment)
    {
        string? serveurIp = null;
        string? cheminPostgres = null;
        var estServeurChifa = false;
        try
        {
            var doc = XDocument.Load(Path.Combine(racine, NomConfig));
            // A missing element leaves the value null, and only the exact text "1" (after
            // trimming) counts as server. If the file cannot be loaded, these defaults stay and a
            // record is still returned.
            serveurIp = doc.Root?.Element("SERVER_IP")?.Value.Trim();
            cheminPostgres = doc.Root?.Element("POSTRESQL_PATH")?.Value.Trim();
            estServeurChifa = doc.Root?.Element("SERVEUR_CHIFA")?.Value.Trim() == "1";
        }
        catch (Exception e) when (e is IOException or XmlException or UnauthorizedAccessException)
        {
            journal.LogWarning("CONFIG.xml de CHIFA illisible ({Message}).", e.Message);
        }

        string? pgHba = null;
        if (!string.IsNullOrEmpty(cheminPostgres))
        {
            // For a POSTRESQL_PATH of C:\CHIFA_OFFICINE\Postgres\bin, the candidate is
            // C:\CHIFA_OFFICINE\Postgres\data\pg_hba.conf. The folder racine is used only when the
            // path has no parent.
            var candidat = Path.Combine(Path.GetDirectoryName(cheminPostgres) ?? racine, "data", "pg_hba.conf");
            if (File.Exists(candidat)) pgHba = candidat;
        }
        journal.LogInformation("CHIFA {Comment} : {Racine} (serveur : {Serveur}, hôte : {Hote}).",
            comment, racine, estServeurChifa, serveurIp ?? "inconnu");
        return new InstallationChifa(racine, serveurIp, estServeurChifa, cheminPostgres, pgHba, comment);
    }

    /// <summary>
    /// Ouverture de la base de CHIFA, lue depuis son <c>pg_hba.conf</c> ; inconnue si celui-ci
    /// est absent ou illisible.
    /// </summary>
    public GarreDex.Protocol.VerdictPgHba Ouverture(InstallationChifa? installation)
    {
        var pgHba = installation?.PgHba;
        // Both a null installation and an undetected pg_hba.conf give the same Inconnue verdict.
        if (pgHba is null)
            return new GarreDex.Protocol.VerdictPgHba(
                GarreDex.Protocol.OuvertureBase.Inconnue);
        try
        {
            // Only I/O and access errors while reading are turned into Inconnue and logged at
            // Debug level; any exception thrown from Analyser propagates to the caller.
            return GarreDex.Protocol.AnalysePgHba.Analyser(File.ReadAllLines(pgHba));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            journal.LogDebug(e, "pg_hba.conf illisible.");
            return new GarreDex.Protocol.VerdictPgHba(
                GarreDex.Protocol.OuvertureBase.Inconnue);
        }
    }
}
