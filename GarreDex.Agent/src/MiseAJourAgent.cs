/*
 * Checks a relay for a signed update manifest, downloads and verifies the installer it names, and
 * runs that installer from a hosted background loop. VeilleurMiseAJour owns the schedule: it
 * builds one MiseAJourAgent, records at startup whether the last attempted version is now running,
 * then calls PasserAsync periodically. PreparerAsync does the network and file checks and returns
 * a PreparationMiseAJour that is ready only once a verified installer path is set. PasserAsync
 * writes the attempt to the state file before launching the installer and again after it returns,
 * so the count of tries survives restarts.
 */
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace GarreDex.Agent;

/// <summary>Résultat d'une vérification : soit un manifeste applicable sur place, soit pourquoi non.</summary>
public sealed record PreparationMiseAJour(
    ManifesteMiseAJour? Manifeste,
    string? Installeur,
    string Constat)
{
    /// <summary>
    /// Only the final success return of PreparerAsync sets Installeur, and it also sets Manifeste;
    /// callers rely on that when they dereference Manifeste after checking Prete.
    /// </summary>
    public bool Prete => Installeur is not null;
}

/// <summary>
/// Interroge le relais. Le manifeste est signé et l'installeur épinglé par son empreinte :
/// rien n'est exécuté s'il ne passe pas les deux contrôles.
/// </summary>
public sealed class MiseAJourAgent
{
    /// <summary>
    /// Upper bound, in characters, on the manifest text (64 Ki).
    /// </summary>
    private const int TailleManifeste = 65536;

    private readonly HttpClient http;
    private readonly string urlRelais;
    /// <summary>
    /// Keys handed to FormatMiseAJour.Verifier to accept or refuse the manifest signature.
    /// </summary>
    private readonly IReadOnlyList<string> clesPubliques;
    /// <summary>
    /// Running version, compared with the published one to decide whether an update applies.
    /// </summary>
    private readonly Version courante;

    public MiseAJourAgent(HttpClient http, string urlRelais, IReadOnlyList<string> clesPubliques, Version courante)
    {
        this.http = http;
        this.urlRelais = urlRelais;
        this.clesPubliques = clesPubliques;
        this.courante = courante;
    }

    /// <summary>Version réellement installée, telle qu'inscrite dans l'assemblage.</summary>
    public static Version VersionCourante => typeof(MiseAJourAgent).Assembly.GetName().Version ?? new Version(0, 0, 0);

    /// <summary>Dossier où l'agent dépose l'installeur téléchargé.</summary>
    public string Dossier => Path.Combine(CheminsAgent.Racine, "maj");

    public string FichierEtat => Path.Combine(Dossier, "etat.json");

    /// <summary>
    /// Trimming the trailing slash avoids a doubled separator: a relay configured as "…/relais/"
    /// with "mise-a-jour.json" yields "…/relais/agent/mise-a-jour.json".
    /// </summary>
    private string Url(string chemin) => urlRelais.TrimEnd('/') + "/agent/" + chemin;

    /// <summary>Vérifie le relais ; télécharge l'installeur s'il faut s'en servir. Ne l'exécute pas.</summary>
    public async Task<PreparationMiseAJour> PreparerAsync(CancellationToken jeton)
    {
        using var requete = new HttpRequestMessage(HttpMethod.Get, Url("mise-a-jour.json"));
        // No-cache asks intermediaries to revalidate, so a newly published manifest is seen on the
        // next pass.
        requete.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true };
        using var reponse = await http.SendAsync(requete, jeton).ConfigureAwait(false);

        // Le relais distingue « aucune mise à jour » (manifeste absent) d'une erreur réelle.
        if (reponse.StatusCode == HttpStatusCode.NotFound)
            return new PreparationMiseAJour(null, null, "aucune mise à jour publiée");
        if (!reponse.IsSuccessStatusCode)
            return new PreparationMiseAJour(null, null, $"manifeste : HTTP {(int)reponse.StatusCode}");
        // ContentLength is null when the relay sends no length, so this pattern lets such
        // responses through and the read text is measured again below.
        if (reponse.Content.Headers.ContentLength is > TailleManifeste)
            return new PreparationMiseAJour(null, null, "manifeste trop volumineux");
        var brut = await reponse.Content.ReadAsStringAsync(jeton).ConfigureAwait(false);
        if (brut.Length > TailleManifeste)
            return new PreparationMiseAJour(null, null, "manifeste trop volumineux");

        var manifeste = FormatMiseAJour.Verifier(brut, clesPubliques, out var constat);
        if (manifeste is null) return new PreparationMiseAJour(null, null, "manifeste refusé : " + constat);

        // Versions that are not newer stop here before any disk work; the manifest is still
        // returned so the caller can report it.
        if (!FormatMiseAJour.EstPlusRecente(manifeste.Version, courante))
            return new PreparationMiseAJour(manifeste, null, $"à jour ({Afficher(courante)}, publiée {manifeste.Version})");
        // Consults the saved attempt state, which may be null if the file is missing or
        // unreadable.
        if (!FormatMiseAJour.DoitTenter(manifeste.Version, LireEtat()))
            return new PreparationMiseAJour(manifeste, null,
                $"{manifeste.Version} abandonnée après {3} essais");

        CheminsAgent.Assurer();
        Directory.CreateDirectory(Dossier);
        var cible = Path.Combine(Dossier, manifeste.Fichier);
        // An installer already on disk with the right size and hash is reused, so a retry after a
        // failed launch does not download again.
        if (!File.Exists(cible) || !EmpreinteConforme(cible, manifeste))
        {
            // The download goes to a side file and is renamed only when complete, so an
            // interrupted transfer never sits under the final name.
            var partiel = cible + ".partiel";
            try
            {
                // ResponseHeadersRead lets the body be streamed and cut off early instead of
                // buffered whole.
                using var dl = await http.GetAsync(Url(manifeste.Fichier), HttpCompletionOption.ResponseHeadersRead, jeton).ConfigureAwait(false);
                if (!dl.IsSuccessStatusCode)
                    return new PreparationMiseAJour(manifeste, null, $"installeur : HTTP {(int)dl.StatusCode}");
                await using (var source = await dl.Content.ReadAsStreamAsync(jeton).ConfigureAwait(false))
                await using (var destination = File.Create(partiel))
                {
                    var tampon = new byte[81920];
                    long total = 0;
                    int lu;
                    while ((lu = await source.ReadAsync(tampon, jeton).ConfigureAwait(false)) > 0)
                    {
                        total += lu;
                        // The running total is checked before each write, so an oversize body is
                        // abandoned as soon as it exceeds the announced size; the finally block
                        // then removes the partial file.
                        if (total > manifeste.Taille)
                            return new PreparationMiseAJour(manifeste, null, "installeur plus gros qu'annoncé");
                        await destination.WriteAsync(tampon.AsMemory(0, lu), jeton).ConfigureAwait(false);
                    }
                }
                File.Move(partiel, cible, overwrite: true);
            }
            finally
            {
                // After a successful move the side file no longer exists and the delete does
                // nothing; on any early return or exception it removes the leftover.
                try { File.Delete(partiel); } catch (IOException) { }
            }

            // Size alone is not enough: the hash is checked again on the freshly moved file before
            // it can be returned as ready.
            if (!EmpreinteConforme(cible, manifeste))
            {
                // Un binaire altéré n'a pas sa place : ne pas le garder, ne pas l'exécuter.
                try { File.Delete(cible); } catch (IOException) { }
                return new PreparationMiseAJour(manifeste, null, "empreinte de l'installeur différente du manifeste");
            }
        }
        // Old installers are removed only after the current one is verified, so a failed download
        // never leaves the folder empty of a usable file.
        Purger(manifeste.Fichier);
        return new PreparationMiseAJour(manifeste, cible, manifeste.Version + " prête");
    }

    private static bool EmpreinteConforme(string chemin, ManifesteMiseAJour manifeste)
    {
        var info = new FileInfo(chemin);
        // Comparing length first avoids hashing a file that cannot match.
        if (!info.Exists || info.Length != manifeste.Taille) return false;
        using var flux = File.OpenRead(chemin);
        // The hash is formatted as lowercase hex and compared ordinally, so the manifest must
        // carry the digest in lowercase to match.
        return Convert.ToHexStringLower(SHA256.HashData(flux)) == manifeste.Sha256;
    }

    /// <summary>Ne garde que l'installeur en cours.</summary>
    private void Purger(string garder)
    {
        // Only files matching the installer name pattern are touched; the state file and
        // installation logs stay.
        foreach (var ancien in Directory.EnumerateFiles(Dossier, "GarreDex-Agent-*.exe"))
        {
            if (Path.GetFileName(ancien) == garder) continue;
            try { File.Delete(ancien); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Returns null when the file is missing, unreadable or not valid JSON, which callers treat as
    /// no earlier attempt.
    /// </summary>
    public EtatMiseAJour? LireEtat()
    {
        try
        {
            return File.Exists(FichierEtat)
                ? JsonSerializer.Deserialize<EtatMiseAJour>(File.ReadAllText(FichierEtat))
                : null;
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Writing to a temporary file and renaming it over the old one means a reader sees either the
    /// previous state or the new one, never a half-written file.
    /// </summary>
    public void EcrireEtat(EtatMiseAJour etat)
    {
        Directory.CreateDirectory(Dossier);
        var tampon = FichierEtat + ".tmp";
        File.WriteAllText(tampon, JsonSerializer.Serialize(etat));
        File.Move(tampon, FichierEtat, overwrite: true);
    }

    public static string Afficher(Version v) => $"{v.Major}.{v.Minor}.{Math.Max(v.Build, 0)}";
}

/// <summary>
/// Service de fond : interroge périodiquement le relais et installe les mises à jour de l'agent.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class VeilleurMiseAJour : BackgroundService
{
    /// <summary>
    /// Shared by every pass; the long timeout leaves room for large installer downloads.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };
    private static readonly TimeSpan PremierPassage = TimeSpan.FromMinutes(3);
    private static readonly TimeSpan Intervalle = TimeSpan.FromHours(6);

    private readonly ReglagesAgent reglages;
    private readonly ILogger<VeilleurMiseAJour> journal;

    public VeilleurMiseAJour(ReglagesAgent reglages, ILogger<VeilleurMiseAJour> journal)
    {
        this.reglages = reglages;
        this.journal = journal;
    }

    protected override async Task ExecuteAsync(CancellationToken jeton)
    {
        var courante = MiseAJourAgent.VersionCourante;
        var maj = new MiseAJourAgent(Http, reglages.RelaisUrl, FormatMiseAJour.ClesDeConfiance, courante);
        // Runs before the auto-update switch is read, so a completed installation is recorded even
        // when automatic updates are off.
        ConstaterDemarrage(maj, courante);

        if (!reglages.MiseAJourAutomatique)
        {
            journal.LogInformation("Mise à jour automatique coupée par agent.json (version {Version}).", MiseAJourAgent.Afficher(courante));
            return;
        }

        // Léger décalage : des machines qui démarrent ensemble ne
        // demanderaient pas la même version au même instant.
        var decalage = TimeSpan.FromMinutes(Random.Shared.Next(0, 30));
        try
        {
            await Task.Delay(PremierPassage + decalage, jeton).ConfigureAwait(false);
            while (!jeton.IsCancellationRequested)
            {
                await PasserAsync(maj, jeton).ConfigureAwait(false);
                // Cancellation during either delay throws OperationCanceledException, which ends
                // the loop quietly at shutdown.
                await Task.Delay(Intervalle, jeton).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>Au démarrage, inscrit comme installée la version visée par l'essai précédent
    /// si c'est celle qui tourne.</summary>
    private void ConstaterDemarrage(MiseAJourAgent maj, Version courante)
    {
        var etat = maj.LireEtat();
        // A state already marked installed needs nothing; a null state means no attempt was ever
        // recorded.
        if (etat is null || etat.Resultat == "installée") return;

        if (etat.Version == MiseAJourAgent.Afficher(courante))
        {
            journal.LogInformation("Mise à jour vers {Version} réussie.", etat.Version);
            maj.EcrireEtat(etat with { Resultat = "installée" });
        }
    }

    /// <summary>Interroge le relais ; lance l'installeur si une version plus récente est confirmée par son manifeste.</summary>
    private async Task PasserAsync(MiseAJourAgent maj, CancellationToken jeton)
    {
        PreparationMiseAJour preparation;
        try { preparation = await maj.PreparerAsync(jeton).ConfigureAwait(false); }
        catch (Exception e) when (e is HttpRequestException or IOException or TaskCanceledException && !jeton.IsCancellationRequested)
        {
            // Injoignable : le prochain passage retentera.
            journal.LogInformation("Mise à jour : relais injoignable ({Message}).", e.Message);
            return;
        }

        if (!preparation.Prete)
        {
            // These prefixes match texts built in PreparerAsync; rewording those messages silently
            // drops these cases to information level.
            if (preparation.Constat.StartsWith("manifeste refusé", StringComparison.Ordinal)
                || preparation.Constat.StartsWith("empreinte", StringComparison.Ordinal))
                journal.LogWarning("Mise à jour : {Constat}.", preparation.Constat);
            else
                journal.LogInformation("Mise à jour : {Constat}.", preparation.Constat);
            return;
        }
        var manifeste = preparation.Manifeste!;

        var precedent = maj.LireEtat();
        // Consecutive tries on the same version accumulate: a stored state for that version with 2
        // tries gives essai 3; any other version restarts at 1.
        var essai = precedent?.Version == manifeste.Version ? precedent.Tentatives + 1 : 1;
        // Recorded before launch because a successful installer stops this service, so no later
        // write would happen; the try therefore counts even if the process never returns.
        maj.EcrireEtat(new EtatMiseAJour(manifeste.Version, essai, DateTimeOffset.Now, Resultat: "lancée"));

        // L'installeur (Inno Setup) écrit son journal dans le dossier de mise à jour.
        var journalInstallation = Path.Combine(maj.Dossier, "installation-" + manifeste.Version + ".log");

        journal.LogWarning("Installation de la version {Version} (essai {Essai}/{Max}) — le service va redémarrer.",
            manifeste.Version, essai, 3);
        try
        {
            // ArgumentList (pas Arguments) : chaque drapeau est transmis tel quel.
            using var processus = Process.Start(new ProcessStartInfo(preparation.Installeur!)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                ArgumentList =
                {
                    "/VERYSILENT",
                    "/SUPPRESSMSGBOXES",
                    "/NORESTART",
                    "/SP-",
                    "/LOG=" + journalInstallation,
                },
            });
            // Process.Start can return null without throwing; the state then records that nothing
            // ran.
            if (processus is null)
            {
                maj.EcrireEtat(new EtatMiseAJour(manifeste.Version, essai, DateTimeOffset.Now, Resultat: "non lancée"));
                return;
            }
            // L'installeur arrête normalement le service ; s'il rend la main, il ne l'a pas fait.
            await processus.WaitForExitAsync(jeton).ConfigureAwait(false);
            // The exit code replaces "lancée" so the next pass sees this try as finished without
            // an installation.
            maj.EcrireEtat(new EtatMiseAJour(manifeste.Version, essai, DateTimeOffset.Now, Resultat: $"code {processus.ExitCode}"));
            journal.LogWarning("L'installeur {Version} s'est terminé avec le code {Code} sans arrêter le service — voir {Journal}.",
                manifeste.Version, processus.ExitCode, journalInstallation);
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or IOException)
        {
            maj.EcrireEtat(new EtatMiseAJour(manifeste.Version, essai, DateTimeOffset.Now, Resultat: "non lancée : " + e.Message));
            journal.LogWarning(e, "Installation de {Version} impossible.", manifeste.Version);
        }
    }
}
