/*
 * Keeps a sealed local copy of a password in step with a remote portal and hands it out on
 * request. RelierAsync posts the account credentials once, seals the bearer token the portal
 * returns through MagasinSecret, drops the copy held so far, then runs a first SynchroniserAsync.
 * DelierAsync notifies the portal and deletes that token. SynchroniserAsync runs one cycle at a
 * time behind a lock and calls DemanderAsync, which sends the known version with a fresh RSA public
 * key; only a verified reply overwrites the sealed copy and raises MotDePasseChange.
 * VeilleurSecretChifa drives these cycles on a timer, and SignalerRefus can cut its wait short
 * through a single-slot semaphore.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using GarreDex.Agent;

namespace GarreDex.Agent;

/// <summary>
/// Maintient le mot de passe CHIFA du poste à la hauteur de la copie de référence du portail
/// SoldaVo.
///
/// <para>Un poste vient au portail avec le jeton obtenu au moment où il a été relié à son
/// compte. Il y dit quelle version il possède déjà ; le portail ne lui renvoie du matériel
/// secret que s'il a quelque chose de plus récent.</para>
///
/// <para>Le mot de passe reçu est scellé aussitôt par <see cref="MagasinSecret"/>. La copie est
/// gardée dans un fichier distinct pour qu'un démarrage hors-ligne retrouve le mot de passe de
/// la veille.</para>
///
/// <para>Cette classe ne sait pas ce qu'est un mot de passe CHIFA, ni ce qu'est la machine :
/// elle ne fait que tenir une copie à jour et la confier à qui la demande.</para>
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class SecretChifaPortail
{
    /// <summary>
    /// Upper bound between the starts of two watcher cycles. The watcher spends
    /// DelaiMinEntreDemandes of it in a fixed pause and waits up to the rest, so 6 h − 2 min = 5 h
    /// 58 min can be cut short by a wake-up.
    /// </summary>
    public static readonly TimeSpan Periode = TimeSpan.FromHours(6);
    /// <summary>
    /// Minimum gap between two watcher requests. A wake-up signalled right after a cycle is held by
    /// the semaphore and only acted on once this pause has passed.
    /// </summary>
    public static readonly TimeSpan DelaiMinEntreDemandes = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Shared by every instance unless Http is replaced. A request that exceeds 30 s surfaces as
    /// TaskCanceledException, which the callers treat as an unreachable portal.
    /// </summary>
    private static readonly HttpClient HttpParDefaut = new()
    {
        Timeout = TimeSpan.FromSeconds(30),
    };

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading, both for the portal exchange
    /// and for the sealed local files.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly ILogger<SecretChifaPortail> _journal;
    /// <summary>
    /// Starts at 0 with a maximum of 1, so at most one pending wake-up is held for AttendreAsync.
    /// </summary>
    private readonly SemaphoreSlim _reveil = new(0, 1);
    /// <summary>
    /// Single slot, so only one synchronisation talks to the portal at a time.
    /// </summary>
    private readonly SemaphoreSlim _verrou = new(1, 1);

    public SecretChifaPortail(ILogger<SecretChifaPortail> journal)
    {
        _journal = journal;
        // These are only defaults: all three settable properties can be reassigned after
        // construction, and each request reads them when it is made.
        Http = HttpParDefaut;
        UrlPortail = "https://portail.example";
        ClePubliquePortail = "<RSAKeyValue><Modulus>2H2mpQ/Jr3KK9Evj+9D5jlZ09+VEZRhENc0XdNmiwJIyswvjsYz1IQaOTvH1rIXatriS5UR0W7riz1jJ1l2PIzr43tPMdX7qdckOfqqd07B8KGmYbNKMPCwZzYhIwowEw/CsCeWx/YsBF6mqieDCZz28uHmztjJbxSQO6MW70k+NSFsRmLDFgwVFhGwP9oc66mMHhcobps+94IAgubUThB30YazBkN7VZtE/qxAOPeCm6+98ZGahkPpIPHiC/3Zbj1rJmywJ70k7T19RQjLWSix9d1JPKUGAv/yotgpshVJjl9ufFMf4KClMzIDHqULznGHUedV9GEqFaht8hAdZdQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    }

    public HttpClient Http { get; set; }
    public string UrlPortail { get; set; }

    /// <summary>Clé publique du portail, qui sert à vérifier ses réponses.</summary>
    public string ClePubliquePortail { get; set; }

    /// <summary>Déclenché quand une copie plus récente vient d'être reçue du portail.</summary>
    public event Action? MotDePasseChange;

    /// <summary>
    /// Holds the last message that passed through Dire. It reflects the latest user-facing result
    /// of linking, unlinking or synchronising; DemanderAsync's results reach it only through
    /// SynchroniserAsync.
    /// </summary>
    public string? DernierMessage { get; private set; }

    /// <summary>Adresse du portail à laquelle ce poste est relié, s'il l'est.</summary>
    public string? CompteRelie => LireLiaison()?.Email;

    /// <summary>Version de la copie détenue ici, <c>0</c> s'il n'y en a pas encore.</summary>
    public int VersionConnue => LireCopie()?.Version ?? 0;

    /// <summary>
    /// Mot de passe à confier à l'officine CHIFA, <c>null</c> si la copie n'en contient pas.
    /// </summary>
    public string? MotDePasse() => LireCopie()?.MotDePasse is { Length: > 0 } mdp ? mdp : null;

    /// <summary>
    /// Relie le poste au compte créé dans le back-office, puis en tire la copie.
    ///
    /// <para>L'identifiant et le mot de passe ne servent qu'à cet échange : ils ne sont pas
    /// gardés. Ce qui reste ici, c'est le jeton remis par le portail.</para>
    /// </summary>
    public async Task<IssuePortail> RelierAsync(string email, string motDePasse, string? officineId, CancellationToken jeton)
    {
        // A whitespace-only address is rejected, but the password is checked only for being empty,
        // so a password of spaces is sent as is. The address is trimmed before it is sent.
        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrEmpty(motDePasse))
            return Dire(false, "Saisissez l'adresse et le mot de passe de votre compte.");

        HttpResponseMessage reponse;
        try
        {
            reponse = await Http.PostAsJsonAsync(
                    Adresse("/api/selvazo/v1/agent/relier"),
                    new RelierAgent(
                        Email: email.Trim(),
                        MotDePasse: motDePasse,
                        OfficineId: officineId,
                        NomPoste: Environment.MachineName,
                        VersionAgent: MiseAJourAgent.Afficher(MiseAJourAgent.VersionCourante)),
                    Json, jeton)
                .ConfigureAwait(false);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            _journal.LogWarning("Portail injoignable pour relier le poste ({Type}).", e.GetType().Name);
            return Dire(false, "Le portail SoldaVo est injoignable. Vérifiez la connexion Internet du poste, puis réessayez.");
        }

        using (reponse)
        {
            // A readable error body supplies the message. Otherwise 404 gets its own text, and for
            // example a 403 with an unreadable body gives "refusé (HTTP 403)".
            if (!reponse.IsSuccessStatusCode)
            {
                var erreur = await LireErreurAsync(reponse, jeton).ConfigureAwait(false);
                _journal.LogWarning("Liaison au compte refusée par le portail : HTTP {Code} {Raison}.",
                    (int)reponse.StatusCode, erreur?.Raison ?? "-");
                return Dire(false, erreur?.Message is { Length: > 0 } m
                    ? m
                    : reponse.StatusCode == HttpStatusCode.NotFound
                        ? "Le portail ne connaît pas encore cette fonction. Réessayez plus tard."
                        : $"Le portail a refusé (HTTP {(int)reponse.StatusCode}).");
            }

            var relie = await reponse.Content.ReadFromJsonAsync<AgentRelie>(Json, jeton).ConfigureAwait(false);
            // A reply without a non-empty token counts as a failure and nothing is written, so any
            // previous link file stays as it was.
            if (relie is not { Jeton.Length: > 0 })
                return Dire(false, "Réponse du portail illisible.");

            // Only the token and the address are sealed to disk; the credentials typed in are
            // never written.
            MagasinSecret.EcrireTexte(
                CheminsAgent.LiaisonPortail,
                JsonSerializer.Serialize(new Liaison(relie.Jeton, relie.Email), Json));
            // The copy held here may be another account's: its version means nothing to this
            // one, so the first synchronisation below asks from version 0.
            Effacer(CheminsAgent.SecretChifaPortail);
            _journal.LogInformation("Poste relié au compte {Email}.", relie.Email);
        }

        // The link is already saved, so the result is Ok even when this first synchronisation
        // fails. In that case the synchronisation's message is appended to the success text.
        var synchro = await SynchroniserAsync(jeton).ConfigureAwait(false);
        return synchro.Ok
            ? Dire(true, "Poste relié à votre compte.")
            : Dire(true, "Poste relié à votre compte. " + synchro.Message);
    }

    /// <summary>
    /// Rompt la liaison au compte : le portail en est averti si possible, et le jeton local est
    /// effacé.
    /// </summary>
    public async Task<IssuePortail> DelierAsync(CancellationToken jeton)
    {
        var liaison = LireLiaison();
        // A station that is already unlinked counts as a success.
        if (liaison is null) return Dire(true, "Ce poste n'était relié à aucun compte.");

        try
        {
            // Notifying the portal is best effort: the response status is never examined and
            // network failures are ignored, so the local token is deleted either way.
            using var requete = new HttpRequestMessage(HttpMethod.Post,
                Adresse("/api/selvazo/v1/agent/delier"));
            requete.Headers.Authorization = new AuthenticationHeaderValue("Bearer", liaison.Jeton);
            using var _ = await Http.SendAsync(requete, jeton).ConfigureAwait(false);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            // Le poste est délié malgré tout : le jeton local est effacé ci-dessous.
        }

        Effacer(CheminsAgent.LiaisonPortail);
        _journal.LogInformation("Poste délié du compte {Email}.", liaison.Email);
        return Dire(true, "Poste délié de votre compte.");
    }

    /// <summary>
    /// Tire du portail la copie si elle est plus récente que la nôtre (version envoyée dans la
    /// demande). Hors-ligne, retourne un résultat non-Ok et la copie locale reste en service.
    /// </summary>
    public async Task<IssuePortail> SynchroniserAsync(CancellationToken jeton)
    {
        // The link is read before the lock is taken, and a missing link returns at once without
        // touching the portal.
        var liaison = LireLiaison();
        if (liaison is null)
            return new IssuePortail(false, "Ce poste n'est relié à aucun compte.");

        // Deux cycles au même moment sur un même poste, cela arrive si l'opérateur enregistre le
        // compte pendant que la veille est déjà en train de vérifier : il n'y a aucun intérêt à
        // tirer deux fois le même secret du portail.
        await _verrou.WaitAsync(jeton).ConfigureAwait(false);
        try
        {
            // A cycle that waited behind the lock sends the version the previous cycle has just
            // stored. The portal's 204 then ends it without fetching the secret again.
            return Dire(await DemanderAsync(liaison, jeton).ConfigureAwait(false));
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // Cancellation passes through to the caller. Any other failure, such as an unreadable
            // body, becomes a non-Ok result, and finally releases the lock.
            _journal.LogWarning("Synchronisation du mot de passe CHIFA interrompue ({Type}).", e.GetType().Name);
            return Dire(false, "La vérification auprès du portail a échoué. Elle sera retentée.");
        }
        finally { _verrou.Release(); }
    }

    private async Task<IssuePortail> DemanderAsync(Liaison liaison, CancellationToken jeton)
    {
        // Captured once, so the request and every log line use the version held before this
        // exchange. A value of 0, when no copy exists, asks for whatever the portal holds.
        var versionConnue = VersionConnue;

        // A fresh key pair is made for each request. Only its public half is sent; the private
        // half is what TenterOuvrir receives to open the reply, and it is disposed when this
        // method ends.
        using var cle = RSA.Create(3072);

        using var requete = new HttpRequestMessage(HttpMethod.Post,
                Adresse("/api/selvazo/v1/agent/chifa/secret"))
            {
                Content = JsonContent.Create(
                    new DemandeSecretAgent(versionConnue, Convert.ToBase64String(cle.ExportSubjectPublicKeyInfo())),
                    options: Json),
            };
        requete.Headers.Authorization = new AuthenticationHeaderValue("Bearer", liaison.Jeton);

        HttpResponseMessage reponse;
        try { reponse = await Http.SendAsync(requete, jeton).ConfigureAwait(false); }
        // Réseau coupé, portail injoignable : on garde la copie locale sans surréagir, c'est le
        // comportement attendu du poste hors-ligne.
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException && !jeton.IsCancellationRequested)
        {
            // The filter turns only network errors and timeouts into an offline result. Once the
            // caller's token is cancelled, the exception propagates instead.
            _journal.LogInformation("Portail injoignable ({Type}) — la copie locale v{Version} reste en service.",
                e.GetType().Name, versionConnue);
            return new IssuePortail(false, "Le portail SoldaVo est injoignable pour l'instant.");
        }

        using (reponse)
        {
            // 204 : la copie locale est déjà à la bonne version, rien à remettre.
            if (reponse.StatusCode == HttpStatusCode.NoContent)
            {
                _journal.LogInformation("Mot de passe CHIFA à jour (v{Version}).", versionConnue);
                return new IssuePortail(true, "Poste à jour.");
            }

            if (!reponse.IsSuccessStatusCode)
            {
                var erreur = await LireErreurAsync(reponse, jeton).ConfigureAwait(false);
                _journal.LogWarning("Mot de passe CHIFA non remis : HTTP {Code} {Raison} — copie locale v{Version} conservée.",
                    (int)reponse.StatusCode, erreur?.Raison ?? "-", versionConnue);

                // Le portail refuse le jeton : le poste a été délié côté portail. On vide la
                // liaison locale.
                if (reponse.StatusCode == HttpStatusCode.Unauthorized)
                {
                    // After this, LireLiaison returns null, so later cycles stop contacting the
                    // portal until RelierAsync runs again.
                    Effacer(CheminsAgent.LiaisonPortail);
                    return new IssuePortail(false, "Ce poste n'est plus relié à un compte. Reliez-le à nouveau.");
                }

                // Any other refusal keeps both the link and the copy, and the portal's own message
                // is preferred when it has one.
                return new IssuePortail(false, erreur?.Message is { Length: > 0 } m
                    ? m
                    : $"Le portail n'a pas répondu comme attendu (HTTP {(int)reponse.StatusCode}). Ce sera retenté.");
            }

            var secret = await reponse.Content.ReadFromJsonAsync<ReponseSecretAgent>(Json, jeton).ConfigureAwait(false);
            // Nothing is written unless the body parses and TenterOuvrir accepts the envelope,
            // using the key pair above and ClePubliquePortail.
            if (secret is null || !EnveloppeSecretChifa.TenterOuvrir(
                    cle, secret.Version, secret.Chiffre, secret.Signature,
                    out var motDePasse, out var raison, ClePubliquePortail))
            {
                // On ne remplace ni n'efface rien : la copie précédente reste en service.
                _journal.LogWarning("Réponse du portail REJETÉE ({Erreur}) — copie locale v{Version} conservée.",
                    secret is null ? "corps vide" : "enveloppe refusée", versionConnue);
                return new IssuePortail(false, "La réponse du portail n'a pas pu être vérifiée : rien n'a été changé.");
            }

            // The version is stored even when motDePasse is null. A password cleared by the portal
            // therefore makes MotDePasse() return null while VersionConnue still advances. The
            // copy is written before the event fires, so handlers already see it.
            MagasinSecret.EcrireTexte(
                CheminsAgent.SecretChifaPortail,
                JsonSerializer.Serialize(new Copie(secret.Version, motDePasse), Json));

            _journal.LogInformation(motDePasse is null
                ? "Mot de passe CHIFA v{Ancienne} → v{Nouvelle} : effacé par le portail."
                : "Mot de passe CHIFA v{Ancienne} → v{Nouvelle} : reçu du portail.",
                versionConnue, secret.Version);
            // Raised on the thread that runs the synchronisation, while _verrou is still held.
            MotDePasseChange?.Invoke();
            return new IssuePortail(true, "Poste à jour.");
        }
    }

    /// <summary>
    /// Réveille la veille pour qu'elle synchronise sans attendre la fin de sa période. Le
    /// sémaphore ne retient qu'un seul réveil : plusieurs signaux ne s'empilent pas.
    /// </summary>
    public void SignalerRefus()
    {
        // Releasing only when the count is 0 keeps it at 1 at most. The catch covers another
        // caller releasing between the check and this call.
        if (_reveil.CurrentCount == 0)
        {
            try { _reveil.Release(); }
            catch (SemaphoreFullException) { /* un réveil est déjà en attente */ }
        }
    }

    /// <summary>
    /// Returns true when woken by SignalerRefus and false when the delay runs out. A wake-up
    /// signalled before this call is consumed at once.
    /// </summary>
    public Task<bool> AttendreAsync(TimeSpan echeance, CancellationToken jeton)
        => _reveil.WaitAsync(echeance, jeton);

    private string Adresse(string route) => UrlPortail.TrimEnd('/') + route;

    /// <summary>
    /// Every user-facing result of the public methods goes through here to update DernierMessage.
    /// </summary>
    private IssuePortail Dire(IssuePortail issue)
    {
        DernierMessage = issue.Message;
        return issue;
    }

    private IssuePortail Dire(bool ok, string message) => Dire(new IssuePortail(ok, message));

    private static Liaison? LireLiaison()
    {
        var liaison = Lire<Liaison>(CheminsAgent.LiaisonPortail);
        // A sealed record with an empty token counts as no link.
        return liaison?.Jeton is { Length: > 0 } ? liaison : null;
    }

    private static Copie? LireCopie() => Lire<Copie>(CheminsAgent.SecretChifaPortail);

    /// <summary>Lit un fichier scellé par <see cref="MagasinSecret"/> puis le désérialise.</summary>
    private static T? Lire<T>(string chemin) where T : class
    {
        try
        {
            var json = MagasinSecret.LireTexte(chemin);
            // Empty text gives null, and malformed JSON is caught and also gives null, so a
            // damaged file reads like a missing one.
            return json is { Length: > 0 } ? JsonSerializer.Deserialize<T>(json, Json) : null;
        }
        catch (JsonException) { return null; }
    }

    private static void Effacer(string chemin)
    {
        // Deleting a file that is absent does not throw. I/O and access errors are swallowed,
        // which can leave the file in place.
        try { File.Delete(chemin); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    private static async Task<ErreurPortail?> LireErreurAsync(HttpResponseMessage reponse, CancellationToken jeton)
    {
        // An unreadable error body yields null, so callers fall back to their own wording.
        try { return await reponse.Content.ReadFromJsonAsync<ErreurPortail>(Json, jeton).ConfigureAwait(false); }
        catch (Exception e) when (e is JsonException or NotSupportedException or HttpRequestException) { return null; }
    }

    /// <summary>
    /// Content of the sealed link file: the bearer token and the address of the linked account.
    /// </summary>
    private sealed record Liaison(string Jeton, string Email);
    /// <summary>
    /// Content of the sealed copy: the version and a password that may be null when the portal
    /// cleared it.
    /// </summary>
    private sealed record Copie(int Version, string? MotDePasse);
}

/// <summary>
/// Veilleur du mot de passe CHIFA : tire le secret peu après le démarrage, puis toutes les
/// 6 heures ou dès qu'on le réveille. Un portail temporairement injoignable est sans
/// conséquence : le poste continue de confier le mot de passe de la copie locale.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class VeilleurSecretChifa : BackgroundService
{
    private readonly SecretChifaPortail _secret;

    public VeilleurSecretChifa(SecretChifaPortail secret) => _secret = secret;

    /// <summary>
    /// Runs until the host stops. Each cycle synchronises, pauses for the fixed two minutes, then
    /// waits on the wake semaphore for the rest of the period. With no wake-ups, cycles start about
    /// 6 h plus the synchronisation time apart.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken jeton)
    {
        try
        {
            // Laisse à l'hôte le temps de finir son démarrage avant la première demande.
            await Task.Delay(TimeSpan.FromSeconds(5), jeton).ConfigureAwait(false);

            while (!jeton.IsCancellationRequested)
            {
                // The result is ignored here; the outcome stays visible through DernierMessage.
                await _secret.SynchroniserAsync(jeton).ConfigureAwait(false);
                await Task.Delay(SecretChifaPortail.DelaiMinEntreDemandes, jeton).ConfigureAwait(false);
                await _secret.AttendreAsync(
                        SecretChifaPortail.Periode - SecretChifaPortail.DelaiMinEntreDemandes,
                        jeton)
                    .ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            /* arrêt demandé par l'hôte */
        }
    }
}

/// <summary>
/// Mot de passe d'officine CHIFA tel que le portail l'a remis, avec sa version.
/// </summary>
public sealed record SecretChifaLu(int Version, string? MotDePasse);
