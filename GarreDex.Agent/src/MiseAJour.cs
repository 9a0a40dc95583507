/*
 * Checks signed update manifests for the agent and keeps a local copy of the insurance-card
 * blacklist. Signer serialises a manifest to camelCase JSON, signs the domain-prefixed bytes and
 * wraps both as base64. Verifier reverses this: it checks the signature against each trusted key
 * before parsing the manifest, then checks product, version, file name, hash and size.
 * MiroirListeNoire compares the central blacklist date with the one stored in the cache, streams
 * every serial number into the cache when they differ, and answers lookups from the cache alone.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace GarreDex.Agent;

/// <summary>
/// Mise à jour automatique de l’Agent.
/// <para>
/// Un manifeste décrit le dernier installeur ; il est signé par une clé <b>ECDSA P-256</b>
/// dont la partie publique est figée <b>dans l’exécutable</b>. L’installeur est ensuite
/// vérifié (signature, empreinte sha256, taille).
///
/// Ce fichier ne contient que le métier : le format, la signature, la vérification — toutes
/// des fonctions pures.
/// </para>
/// </summary>
public sealed record ManifesteMiseAJour(
    string Produit,
    string Version,
    string Fichier,
    string Sha256,
    long Taille,
    DateTimeOffset PublieLe);

/// <summary>
/// Both members are base64. Manifeste holds the exact bytes that were signed, so verification never
/// depends on serialising the manifest again.
/// </summary>
public sealed record EnveloppeMiseAJour(string Manifeste, string Signature);

public static partial class FormatMiseAJour
{
    /// <summary>
    /// Verifier compares the manifest's product against this value with exact, case-sensitive
    /// equality, and a null product is rejected.
    /// </summary>
    public const string Produit = "GarreDex.Agent";
    // Domaine de séparation de la signature : interdit de réutiliser une intention
    // signée par ce produit pour une autre, et inversement.
    private const string Domaine = "SCO-AGENT-MAJ-1\n";
    public const string NomManifeste = "mise-a-jour.json";

    /// <summary>L’installeur pèse quelques dizaines de mégaoctets au plus ; au-delà, on coupe.</summary>
    public const long TailleMax = 200L * 1024 * 1024;
    /// <summary>
    /// DoitTenter uses this limit per version: a fourth attempt at the same version is refused.
    /// </summary>
    public const int TentativesMax = 3;

    [GeneratedRegex(@"^\d{1,4}\.\d{1,4}\.\d{1,4}$")]
    private static partial Regex FormeVersion();

    /// <summary>
    /// Accepts lowercase hexadecimal only. An uppercase SHA-256 digest of the right length still
    /// fails.
    /// </summary>
    [GeneratedRegex("^[0-9a-f]{64}$")]
    private static partial Regex FormeEmpreinte();

    /// <summary>
    /// The name is derived from the version. For example, "1.2.3" gives
    /// "GarreDex-Agent-1.2.3.exe", and Verifier requires the manifest's Fichier to equal
    /// this name.
    /// </summary>
    public static string NomInstalleur(string version) => $"GarreDex-Agent-{version}.exe";

    /// <summary>Outil de publication : enveloppée et signée pour le manifeste publié côté serveur.</summary>
    public static EnveloppeMiseAJour Signer(ManifesteMiseAJour manifeste, ECDsa cle)
    {
        // Serialisation uses the shared camelCase options, so the signed bytes carry the property
        // names that Verifier expects.
        var octets = JsonSerializer.SerializeToUtf8Bytes(manifeste, Options);
        // The signature covers the domain prefix followed by the JSON. A signature made over the
        // bare JSON, or with another prefix, does not verify.
        var signature = cle.SignData(AvecDomaine(octets), HashAlgorithmName.SHA256);
        return new EnveloppeMiseAJour(Convert.ToBase64String(octets), Convert.ToBase64String(signature));
    }

    /// <summary>Forme JSON du manifeste publié.</summary>
    public static string Serialiser(EnveloppeMiseAJour enveloppe)
        => JsonSerializer.Serialize(enveloppe, new JsonSerializerOptions(Options) { WriteIndented = true });

    /// <summary>
    /// Cœur de la sécurité : ne retourne un manifeste que s’il est signé par une clé de
    /// confiance ET que ses champs sont sains. La signature est vérifiée avant toute lecture
    /// du manifeste ; vient ensuite l’identité du produit.
    /// </summary>
    public static ManifesteMiseAJour? Verifier(string json, IReadOnlyList<string> clesPubliques, out string raison)
    {
        EnveloppeMiseAJour? enveloppe;
        byte[] octets, signature;
        try
        {
            enveloppe = JsonSerializer.Deserialize<EnveloppeMiseAJour>(json, Options);
            // A JSON literal null, or a missing member, ends up here and not in the catch below.
            if (enveloppe?.Manifeste == null || enveloppe.Signature == null)
            { raison = "enveloppe incomplète"; return null; }
            octets = Convert.FromBase64String(enveloppe.Manifeste);
            signature = Convert.FromBase64String(enveloppe.Signature);
        }
        catch (Exception ex) when (ex is JsonException or FormatException)
        { raison = "enveloppe illisible"; return null; }

        // The manifest bytes are not parsed until a trusted key accepts them, so field validation
        // only ever runs on signed content.
        if (!SigneParUneCleDeConfiance(octets, signature, clesPubliques))
        { raison = "signature refusée"; return null; }

        ManifesteMiseAJour? m;
        try { m = JsonSerializer.Deserialize<ManifesteMiseAJour>(octets, Options); }
        catch (JsonException) { raison = "manifeste illisible"; return null; }
        if (m is null)
        { raison = "manifeste vide"; return null; }

        if (m.Produit != Produit)
        { raison = $"produit inattendu : {m.Produit}"; return null; }

        // La version sert à nommer le fichier : on n’accepte que la forme d’un numéro officiel.
        if (m.Version == null || !FormeVersion().IsMatch(m.Version))
        { raison = $"version mal formée : {m.Version}"; return null; }

        // Le nom du fichier doit être celui DÉDUIT de la version : un manifeste
        // ne peut pas envoyer l’installeur se promener hors de son dossier.
        if (m.Fichier != NomInstalleur(m.Version))
        { raison = $"fichier inattendu : {m.Fichier}"; return null; }

        if (m.Sha256 == null || !FormeEmpreinte().IsMatch(m.Sha256))
        { raison = "empreinte mal formée"; return null; }

        // The bounds are 1 to 209,715,200 bytes (200 × 1024 × 1024). Zero and negative sizes are
        // rejected.
        if (m.Taille <= 0 || m.Taille > TailleMax)
        { raison = $"taille hors bornes : {m.Taille}"; return null; }

        // The reason is empty only on success; every rejection path sets a non-empty reason and
        // returns null.
        raison = "";
        return m;
    }

    /// <summary>
    /// Tries each key in order and stops at the first one that verifies. A key that is not valid
    /// base64 or not a valid SubjectPublicKeyInfo is skipped, not fatal. An empty key list always
    /// yields false.
    /// </summary>
    private static bool SigneParUneCleDeConfiance(byte[] octets, byte[] signature, IReadOnlyList<string> clesPubliques)
    {
        var portee = AvecDomaine(octets);
        foreach (var cle in clesPubliques)
        {
            try
            {
                using var verificateur = ECDsa.Create();
                verificateur.ImportSubjectPublicKeyInfo(Convert.FromBase64String(cle), out _);
                // SignData and VerifyData both use ECDSA's default signature format here, so
                // signatures produced by Signer match what is checked.
                if (verificateur.VerifyData(portee, signature, HashAlgorithmName.SHA256)) return true;
            }
            catch (Exception ex) when (ex is CryptographicException or FormatException) { }
        }
        return false;
    }

    private static byte[] AvecDomaine(byte[] octets)
    {
        var prefixe = System.Text.Encoding.ASCII.GetBytes(Domaine);  // constante ASCII pure : sûr
        // Builds a new buffer holding the prefix bytes followed by the payload. The caller's array
        // is left unchanged.
        var portee = new byte[prefixe.Length + octets.Length];
        prefixe.CopyTo(portee, 0);
        octets.CopyTo(portee, prefixe.Length);
        return portee;
    }

    /// <summary>
    /// La version publiée est-elle plus récente que l’installée ? On ignore le numéro de
    /// révision : seuls les trois premiers chiffres sont significatifs pour la décision.
    /// </summary>
    public static bool EstPlusRecente(string version, Version courante)
    {
        // An unparsable proposed version is treated as not newer, so it never triggers an update.
        if (!Version.TryParse(version, out var propose)) return false;
        return Normaliser(propose) > Normaliser(courante);
    }

    /// <summary>
    /// Relance après échec ? Au plus <see cref="TentativesMax"/> fois pour une même version —
    /// et le compteur repart de zéro dès qu’une autre version est proposée
    /// (une version corrigée mérite sa chance).
    /// </summary>
    public static bool DoitTenter(string version, EtatMiseAJour? etat)
        => etat is null || etat.Version != version || etat.Tentatives < TentativesMax;

    /// <summary>
    /// Version leaves Build at -1 when only two parts are given, so "1.2" becomes 1.2.0 here.
    /// Revision is dropped entirely.
    /// </summary>
    private static Version Normaliser(Version v) => new(v.Major, v.Minor, Math.Max(v.Build, 0));

    /// <summary>
    /// Clés publiques de confiance (SubjectPublicKeyInfo en base64).
    /// </summary>
    public static readonly IReadOnlyList<string> ClesDeConfiance = [
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEZfZg3G1iNJygJ6FKYA5lX+4GCKps4FGh364sp4c2qClQVXsl7OUvl8AerTJtlYQHVImhtcoGtWQV11HQcnGzGA==",
    ];

    /// <summary>
    /// Property-name matching is case-sensitive by default, so a manifest must use camelCase names
    /// such as "produit" and "sha256".
    /// </summary>
    private static readonly JsonSerializerOptions Options = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
}

/// <summary>
/// État d’une mise à jour côté Agent : version visée, nombre de tentatives, date de la
/// dernière et son résultat.
/// </summary>
public sealed record EtatMiseAJour(string Version, int Tentatives, DateTimeOffset DerniereTentative, string Resultat);

/// <summary>
/// Le miroir local de la liste noire OCC.
/// </summary>
public sealed class MiroirListeNoire
{
    private readonly IConnexionsChifa connexions;
    private readonly CacheAgent cache;
    private readonly ILogger<MiroirListeNoire> journal;
    private const string RepereDate = "liste-noire:date";

    public MiroirListeNoire(
        IConnexionsChifa connexions,
        CacheAgent cache,
        ILogger<MiroirListeNoire> journal)
    {
        this.connexions = connexions;
        this.cache = cache;
        this.journal = journal;
    }

    /// <summary>
    /// Date du paquet de lignes copié sur ce poste (null tant que la copie n’a pas eu lieu).
    /// </summary>
    public DateOnly? DateDuMiroir
        => DateOnly.TryParse(cache.LireRepere(RepereDate), out var date) ? date : null;

    /// <summary>
    /// Each read queries the cache, which is why Consulter reads it once into a local variable.
    /// </summary>
    public long Lignes => cache.LignesListeNoire();

    /// <summary>
    /// Vrai si le miroir a bougé. La date est le garde-fou qui rend le recopiage inutile
    /// quand la liste n’a pas changé depuis la dernière copie.
    /// </summary>
    public async Task<bool> RafraichirSiNecessaireAsync(CancellationToken jeton)
    {
        var enJournee = await DateChezChifaAsync(jeton).ConfigureAwait(false);
        if (enJournee == null)
        {
            // Pas de date côté CHIFA : on garde le miroir tel quel.
            journal.LogDebug("Date de liste noire absente côté CHIFA : miroir laissé tel quel.");
            return false;
        }

        // An empty cache forces a copy even when the dates match, so a copy that left no rows is
        // retried.
        if (DateDuMiroir == enJournee && Lignes > 0)
            return false;

        var chrono = System.Diagnostics.Stopwatch.StartNew();

        // En flux : les numéros sont lus et recopiés par lots, sans être tous chargés en mémoire.
        var copies = cache.RemplacerListeNoire(Parcourir(jeton), taillePaquet: 50000);

        chrono.Stop();

        // The date is recorded only after the copy returns. If the copy throws, the old date
        // remains and the next call copies again.
        cache.EcrireRepere(RepereDate, enJournee.Value.ToString("yyyy-MM-dd"));
        journal.LogInformation(
            "Liste noire du {Date} recopiée : {Lignes} numéros en {Secondes} s.",
            enJournee.Value.ToString("dd/MM/yyyy"), copies, chrono.Elapsed.TotalSeconds.ToString("N1", System.Globalization.CultureInfo.InvariantCulture));

        return true;
    }

    /// <summary>
    /// Consultation locale, immédiate et hors ligne.
    /// </summary>
    public GarreDex.Protocol.VerdictListeNoire Consulter(string numSerie)
    {
        // Null and whitespace-only input both reduce to an empty serial number.
        var numero = (numSerie ?? string.Empty).Trim();
        if (numero.Length == 0)
            return new(numero, false, DateDuMiroir, null, "Numéro de série vide.");

        var lignes = Lignes;
        if (lignes == 0)
            return new(numero, false, DateDuMiroir, 0, "La liste noire n'a pas encore été recopiée sur ce poste : ce résultat ne prouve rien.");

        return new(numero, cache.EstSurListeNoire(numero), DateDuMiroir, lignes, null);
    }

    private async Task<DateOnly?> DateChezChifaAsync(CancellationToken jeton)
    {
        await using var connexion = await connexions.OuvrirAsync(jeton).ConfigureAwait(false);
        await using var commande = new Npgsql.NpgsqlCommand(
            "select date_liste_noire from parametre limit 1", connexion);
        var brut = await commande.ExecuteScalarAsync(jeton).ConfigureAwait(false);
        // A missing row, a SQL NULL or any non-DateTime value gives null, which makes the refresh
        // skip.
        return brut is DateTime d ? GarreDex.Protocol.DatesChifa.ReelleJour(d) : null;
    }

    private IEnumerable<string> Parcourir(CancellationToken jeton)
    {
        using var connexion = connexions.OuvrirAsync(jeton).GetAwaiter().GetResult();
        // Disables the server-side statement timeout for this session, so the full-table read is
        // not cut off by the server.
        using (var curseur = new Npgsql.NpgsqlCommand("set statement_timeout = 0", connexion))
        {
            curseur.ExecuteNonQuery();
        }

        using var commande = new Npgsql.NpgsqlCommand("select num_serie from ln", connexion);
        // Zero removes the client-side command timeout as well.
        commande.CommandTimeout = 0;

        // Sequential access streams rows rather than buffering them. Cancellation is checked
        // before each row is yielded, and NULL serial numbers are skipped.
        using var lecteur = commande.ExecuteReader(System.Data.CommandBehavior.SequentialAccess);
        while (lecteur.Read())
        {
            jeton.ThrowIfCancellationRequested();
            if (!lecteur.IsDBNull(0)) yield return lecteur.GetString(0);
        }
    }
}
