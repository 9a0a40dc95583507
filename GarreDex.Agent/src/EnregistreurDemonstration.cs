/*
 * Builds a one-off service container for the agent and stops early unless the database passes the
 * demonstration checks. It then replays each screen request through TraiteurRequetes and
 * serializes the raw replies into a PaquetDemonstration JSON file. The steps run strictly in
 * order: folder check, schema check, refusal check, seeding of the receivables guard and refresh
 * of the local mirrors, then the requests. Every request goes through the local demander function,
 * which keeps each successful reply under PaquetDemonstration.Cle in an ordinally sorted
 * dictionary. As a result, a repeated key costs one call and the saved file lists its replies in a
 * stable order. Exit codes 1, 2 and 3 mark the three early stops, and 0 means the file was
 * written.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using GarreDex.Protocol;

namespace GarreDex.Agent;

/// <summary>
/// Enregistre <b>une officine de démonstration</b> : l'agent interroge CHIFA comme il le ferait
/// aujourd'hui et fige les réponses <b>brutes</b> dans un paquet. Démo et tests passent ainsi par
/// le même parcours que la production (cache → traiteur de requêtes), sans dépendre du réseau.
///
/// L'enregistrement refuse toute base qui ne serait pas celle de démonstration : le paquet ne doit
/// jamais porter les données d'un vrai patient.
/// </summary>
public static class EnregistreurDemonstration
{
    /// <summary>Notre code PS de démonstration : CHIFA ne le connaît pas, on le sait donc fictif.</summary>
    private const string CodePsDemonstration = "0999999999";

    /// <summary>Notre série de NSS fictifs : aucun identifiant national ne commence par 9.</summary>
    private const string PrefixeNssDemonstration = "9";

    public const string Option = "--enregistrer-demo=";

    /// <summary>
    /// Monte les services de l'agent, vérifie la base, interroge chaque écran et écrit le paquet
    /// dans <paramref name="sortie"/>. Rend 0 en cas de succès, un code non nul sinon.
    /// </summary>
    public static async Task<int> ExecuterAsync(string sortie, CancellationToken jeton = default)
    {
        // Recording is allowed only when a test folder is set; otherwise it returns 1 before any
        // service is built.
        if (CheminsAgent.DossierDeTest is null)
        {
            await Console.Error.WriteLineAsync("--enregistrer-demo= exige --dossier= : l'enregistrement écrit dans le cache de l'agent.").ConfigureAwait(false);
            return 1;
        }
        var reglages = ReglagesAgent.Charger();
        var services = new ServiceCollection();
        // Logging is limited to warnings, one line each, so routine information messages from the
        // services stay off the console during the run.
        services.AddLogging(l => l.SetMinimumLevel(LogLevel.Warning).AddSimpleConsole(o => o.SingleLine = true));
        Program.AjouterServices(services, reglages);
        // await using disposes the provider and its singletons when the method leaves, on the
        // early returns below as well as at the end.
        await using var fournisseur = services.BuildServiceProvider();
        var lecteur = fournisseur.GetRequiredService<LecteurChifa>();
        var schemaManquant = await lecteur.VerifierSchemaAsync(jeton).ConfigureAwait(false);
        // A null result and an empty list both count as a complete schema; only a non-empty list
        // of missing items stops the run with code 2.
        if (schemaManquant is { Count: > 0 })
        {
            await Console.Error.WriteLineAsync($"Schéma CHIFA incomplet : {string.Join(", ", schemaManquant)}").ConfigureAwait(false);
            return 2;
        }
        var connexions = fournisseur.GetRequiredService<IConnexionsChifa>();
        // This check runs before the seeding and before any request, so a refused database gets no
        // cache write from this method and ends with code 3.
        var refus = await RaisonDeRefusAsync(connexions, jeton).ConfigureAwait(false);
        if (refus is not null)
        {
            await Console.Error.WriteLineAsync($"Refusé : {refus}").ConfigureAwait(false);
            return 3;
        }
        // Les réponses qui n'existent qu'avec des données préparées : la garde finale des créances
        // est semée dans le cache local, la liste noire et les alertes sont rafraîchies.
        await SemerReponsesCnasAsync(lecteur, fournisseur.GetRequiredService<CacheAgent>(), jeton).ConfigureAwait(false);
        await fournisseur.GetRequiredService<MiroirListeNoire>().RafraichirSiNecessaireAsync(jeton).ConfigureAwait(false);
        await fournisseur.GetRequiredService<VeilleurAlertes>().PasserAsync(jeton).ConfigureAwait(false);
        var traiteur = fournisseur.GetRequiredService<TraiteurRequetes>();
        // Ordinal ordering fixes the key order of the serialized replies independently of the
        // culture.
        var reponses = new SortedDictionary<string, JsonElement>(StringComparer.Ordinal);
        async Task<JsonElement?> demander(string type, string? argument)
        {
            var cle = PaquetDemonstration.Cle(type, argument);
            // An already stored key returns its reply without a new call, so a bordereau number
            // found in several replies or an invoice listed twice is requested only once.
            if (reponses.TryGetValue(cle, out var deja)) return deja;
            var reponse = await traiteur.TraiterAsync(
                new Requete(type, argument, 1),
                jeton).ConfigureAwait(false);
            // A failed reply, or one without data, is not stored and yields null, so the caller
            // decides whether to warn, and a later call with the same key tries again.
            if (!reponse.Ok || reponse.Donnees is not { } donnees) return null;
            reponses[cle] = donnees;
            return donnees;
        }
        // Les écrans d'un poste : rien ne doit manquer pour une démo complète.
        foreach (var type in new[] { "etat-poste", "resume-jour", "resume-mois", "bordereaux", "creances",
                                     "activite", "journal-cm", "renouvellements", "prescripteurs", "alertes",
                                     "journal-factures" })
        {
            // A screen with no reply only prints a warning; the recording goes on and the file is
            // written without that key.
            if (await demander(type, null).ConfigureAwait(false) is null)
                await Console.Error.WriteLineAsync($"Avertissement : « {type} » n'a rien rendu.").ConfigureAwait(false);
        }
        // La liste noire : la cause officielle du refus, lue dans le miroir local.
        await demander("liste-noire", "0000000000").ConfigureAwait(false);
        // Chaque facture du journal : son détail et son avis de contrôle médical.
        var journal = await lecteur.JournalFacturesAsync(null, 5000, jeton).ConfigureAwait(false);
        foreach (var facture in journal.Factures)
        {
            await demander("facture", facture.NumFact).ConfigureAwait(false);
            await demander("avis-cm", facture.NumFact).ConfigureAwait(false);
        }
        var beneficiaires = new List<BeneficiaireResume>();
        // Every beneficiary row is listed, and the search results are filtered on both NSS and
        // rank, so only the row with that exact pair is kept.
        foreach (var (nss, rang) in await ListerAsync(
            connexions, "select num_assure, rang_ad from beneficiaire", jeton).ConfigureAwait(false))
        {
            // Chercher puis retrouver la ligne par NSS + rang : c'est le même parcours que l'écran.
            var resultats = await lecteur.ChercherBeneficiairesAsync(nss, jeton).ConfigureAwait(false);
            var trouve = resultats.Resultats.FirstOrDefault(b => b.NumAssure == nss && b.RangAd == rang);
            // A beneficiary that the search does not find is left out of the list, but its patient
            // card is still requested.
            if (trouve is not null) beneficiaires.Add(trouve);
            await demander("fiche-patient", $"{nss}|{rang}").ConfigureAwait(false);
        }
        // Chaque médicament de la base, avec sa fiche.
        var medicaments = new List<MedicamentResume>();
        // The empty second column exists only because ListerAsync always reads two columns; only
        // the registration number is used.
        foreach (var (numEnr, ignore) in await ListerAsync(
            connexions, "select num_enr, '' from medicament", jeton).ConfigureAwait(false))
        {
            // The stored reply is read back as a FicheMedicament just to take its summary; a null
            // reply or a null deserialization leaves the drug out of the list.
            if (await demander("fiche-medicament", numEnr).ConfigureAwait(false) is { } donnees
                && JsonSerializer.Deserialize<FicheMedicament>(donnees, ProtocoleJson.Options) is { } fiche)
                medicaments.Add(fiche.Medicament);
        }
        // Le détail des rejets, pour chaque bordereau cité dans une réponse.
        foreach (var numBord in reponses.Values.SelectMany(r => Valeurs(r, "numBord")).Distinct(StringComparer.Ordinal).ToList())
            await demander("rejets-bordereau", numBord).ConfigureAwait(false);
        // The name comes from a non-empty nomPharmacie string in the etat-poste reply; without
        // that key or value, the fixed demonstration label is used.
        var pharmacie = reponses.TryGetValue("etat-poste", out var etatPoste) && etatPoste.TryGetProperty("nomPharmacie", out var n)
            && n.GetString() is { Length: > 0 } s ? s : "PHARMACIE DE DÉMONSTRATION";
        // Beneficiaries are sorted by name and then first name with the default comparer, and
        // drugs by designation with ordinal comparison; the date is the machine's local date.
        var paquet = new PaquetDemonstration(
            1,
            DateOnly.FromDateTime(DateTime.Now),
            pharmacie,
            reponses,
            [.. beneficiaires.OrderBy(b => b.Nom).ThenBy(b => b.Prenom)],
            [.. medicaments.OrderBy(m => m.Designation, StringComparer.Ordinal)],
            journal.Factures);
        // GetFullPath turns a bare file name into a path under the current directory, so the
        // directory is found and created when missing before writing.
        var chemin = Path.GetDirectoryName(Path.GetFullPath(sortie));
        if (!string.IsNullOrEmpty(chemin)) Directory.CreateDirectory(chemin);
        await File.WriteAllTextAsync(sortie, JsonSerializer.Serialize(paquet, ProtocoleJson.Options), jeton).ConfigureAwait(false);
        // The size is an integer division by 1024, so a 1500-byte file reports 1 Ko.
        Console.WriteLine($"Officine de démonstration enregistrée : {reponses.Count} réponses, {beneficiaires.Count} bénéficiaires, " +
                          $"{medicaments.Count} médicaments, {journal.Factures.Count} factures → {Path.GetFullPath(sortie)} " +
                          $"({new FileInfo(sortie).Length / 1024} Ko).");
        return 0;
    }

    /// <summary>
    /// La garde finale des créances, semée comme si le service l'avait faite et figée en cache
    /// local : chaque bordereau à créance auquel la CNAS peut répondre reçoit un verdict
    /// « NonPaye » couvrant sa date de référence et les six jours suivants. L'instant
    /// d'interrogation est <b>antidaté</b> de deux heures.
    /// </summary>
    private static async Task SemerReponsesCnasAsync(LecteurChifa lecteur, CacheAgent cache, CancellationToken jeton)
    {
        // One instant, taken before the loop, is shared by every seeded verdict.
        var interrogeLe = DateTimeOffset.Now.AddHours(-2);
        foreach (var bordereau in await lecteur.BordereauxACreanceAsync(jeton).ConfigureAwait(false))
        {
            // Seuls les bordereaux auxquels la CNAS peut répondre relèvent de la garde.
            if (!Organismes.CnasPeutRepondre(Organismes.Depuis(bordereau.CodeCentre))) continue;
            // DateDeReference returns a tuple built from the closing date and the last invoice
            // date; only its first item, a nullable date, is used.
            var ancrage = AncienneteCreances.DateDeReference(bordereau.Cloture, bordereau.DerniereFacture).Item1;
            // A bordereau with no reference date gets no seeded verdict.
            if (ancrage is not { } date) continue;
            // The verdict is stored under ServiceCreances.Cle so that the receivables service
            // reads it with its own key; a reference day d gives the pair d and d plus six days.
            cache.EcrireAgregat(
                ServiceCreances.Cle(bordereau.NumBord),
                JsonSerializer.Serialize(new ServiceCreances.VerdictGarde(
                    "NonPaye",
                    null,
                    interrogeLe,
                    [Jour(date), Jour(date.AddDays(6))],
                    null),
                    ProtocoleJson.Options));
        }

        // The invariant culture and the explicit pattern keep the slashes and the two-digit day
        // and month whatever the machine's locale.
        static string Jour(DateOnly d) => d.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Returns a refusal message, or null when both checks pass: every parametre row must hold the
    /// demonstration PS code and every beneficiary NSS must carry the demonstration prefix.
    /// </summary>
    private static async Task<string?> RaisonDeRefusAsync(IConnexionsChifa connexions, CancellationToken jeton)
    {
        var parametre = await ListerAsync(connexions, "select coalesce(code_ps, ''), '' from parametre", jeton).ConfigureAwait(false);
        // coalesce turns a null code into an empty string, which differs from the expected code
        // and so triggers the refusal.
        if (parametre.Any(c => c.Item1.Trim() != CodePsDemonstration))
            return $"la base n'est pas celle de démonstration (code PS attendu : {CodePsDemonstration}).";
        var patients = await ListerAsync(connexions, "select num_assure, rang_ad from beneficiaire", jeton).ConfigureAwait(false);
        // An ordinal StartsWith compares the raw characters, so the result does not depend on the
        // culture.
        if (patients.Any(p => !p.Item1.StartsWith(PrefixeNssDemonstration, StringComparison.Ordinal)))
            return $"un NSS hors de la série {PrefixeNssDemonstration} : ce serait un vrai patient.";
        return null;
    }

    /// <summary>Lit deux colonnes texte d'une requête, sur une connexion ouverte pour l'occasion.</summary>
    private static async Task<List<(string, string)>> ListerAsync(
        IConnexionsChifa connexions, string sql, CancellationToken jeton)
    {
        // Each call opens its own connection and disposes the connection, command and reader when
        // it returns.
        await using var connexion = await connexions.OuvrirAsync(jeton).ConfigureAwait(false);
        await using var commande = new Npgsql.NpgsqlCommand(sql, connexion);
        await using var lecture = await commande.ExecuteReaderAsync(jeton).ConfigureAwait(false);
        var lignes = new List<(string, string)>();
        // Both columns go through Convert.ToString and Trim; a database null becomes an empty
        // string, and a null result also falls back to empty.
        while (await lecture.ReadAsync(jeton).ConfigureAwait(false))
            lignes.Add((Convert.ToString(lecture.GetValue(0))?.Trim() ?? "", Convert.ToString(lecture.GetValue(1))?.Trim() ?? ""));
        return lignes;
    }

    /// <summary>Toutes les valeurs d'une propriété, à toutes les profondeurs d'un document.</summary>
    private static IEnumerable<string> Valeurs(JsonElement element, string propriete)
    {
        // Walks the document lazily and recursively; values of every other kind yield nothing.
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                foreach (var p in element.EnumerateObject())
                {
                    // NameEquals matches the exact, case-sensitive name, and only non-empty
                    // strings are yielded; the search still goes on inside each property value, so
                    // nested matches are found too.
                    if (p.NameEquals(propriete) && p.Value.ValueKind == JsonValueKind.String
                        && p.Value.GetString() is { Length: > 0 } v) yield return v;
                    foreach (var valeur in Valeurs(p.Value, propriete)) yield return valeur;
                }
                break;
            // Array items are searched one by one with the same rule.
            case JsonValueKind.Array:
                foreach (var element2 in element.EnumerateArray())
                    foreach (var valeur in Valeurs(element2, propriete)) yield return valeur;
                break;
        }
    }
}
