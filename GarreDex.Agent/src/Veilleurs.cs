/*
 * Two hosted loops watch the CHIFA database. VeilleurAlertes waits 40 seconds and then, every 10
 * minutes, gathers candidate alerts (stale lists, medical-review notices, expiring rights, paid or
 * overdue bordereaux, untransmitted shortages, directory backup, database opening). It lets the
 * cache keep only the new ones and pushes those in order, with those whose push failed before,
 * except on the very first pass, which records without pushing. VeilleurPoste waits 20 seconds and
 * checks the schema until it gets an answer. Each cycle it then reads the workstation state and
 * summaries through the request handler and refreshes claims and the blacklist mirror, logging
 * failures instead of stopping.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using GarreDex.Protocol;
using System.Runtime.Versioning;

namespace GarreDex.Agent;

/// <summary>
/// Veilleur des alertes : à intervalle régulier, il relève les faits à signaler,
/// enregistre ceux qui sont nouveaux et les pousse. Le premier passage enregistre
/// sans rien pousser.
/// </summary>
public sealed class VeilleurAlertes(
    ConnexionChifa connexion,
    LecteurChifa lecteur,
    ServiceCreances creances,
    DecouverteChifa decouverte,
    CacheAgent cache,
    AnnuaireTelephones annuaire,
    ExpediteurPush push,
    ILogger<VeilleurAlertes> journal) : BackgroundService
{
    /// <summary>
    /// Day window handed to the medical-review notice query.
    /// </summary>
    public const int JoursAvisCm = 120;
    /// <summary>
    /// Used both for the query and for the rule, so the count and the alert text refer to the same
    /// window.
    /// </summary>
    public const int JoursDroits = 60;
    /// <summary>
    /// Cache marker whose value "oui" means the silent first pass has happened; while it is absent,
    /// new alerts are recorded but not pushed.
    /// </summary>
    private const string ReperePremierPassage = "alertes:premier-passage-fait";
    /// <summary>
    /// Cache marker holding, as JSON, the alerts whose push failed; they go with the next push.
    /// </summary>
    private const string RepereAPousser = "alertes:a-pousser";
    /// <summary>
    /// Age handed to PurgerAlertes after every recording.
    /// </summary>
    private static readonly TimeSpan Garde = TimeSpan.FromDays(60);
    private static readonly TimeSpan Periode = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Cancellation during the initial delay ends at once. A pass that fails with anything other
    /// than cancellation is logged and the loop goes on, so one bad pass does not stop the watcher.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken jeton)
    {
        try { await Task.Delay(TimeSpan.FromSeconds(40), jeton); }
        catch (OperationCanceledException) { return; }

        while (!jeton.IsCancellationRequested)
        {
            // When the connection is not ready the pass is skipped, but the delay still runs, so
            // readiness is checked again 10 minutes later.
            if (connexion.PretAEssayer)
            {
                try { await PasserAsync(jeton); }
                catch (Exception e) when (e is not OperationCanceledException)
                {
                    journal.LogWarning(e, "Passage des alertes interrompu.");
                }
            }
            try { await Task.Delay(Periode, jeton); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>
    /// Relève toutes les alertes du moment, enregistre les nouvelles et les pousse.
    /// Renvoie les alertes poussées.
    /// </summary>
    public async Task<IReadOnlyList<Alerte>> PasserAsync(CancellationToken jeton)
    {
        // Dates are taken once so every rule in the pass compares against the same moment.
        DateOnly aujourdhui = DateOnly.FromDateTime(DateTime.Now);
        DateTimeOffset maintenant = DateTimeOffset.Now;
        var alertes = new List<Alerte>();
        // Collectors run one after another. An exception in any of them aborts the pass before
        // EnregistrerAlertes, so no partial set is recorded.
        alertes.AddRange(await ChifaPerimeAsync(aujourdhui, maintenant, jeton));
        alertes.AddRange(await ControleMedicalAsync(aujourdhui, maintenant, jeton));
        alertes.AddRange(await DroitsAsync(aujourdhui, maintenant, jeton));
        alertes.AddRange(await ArgentAsync(aujourdhui, maintenant, jeton));
        alertes.AddRange(await RupturesAsync(aujourdhui, maintenant, jeton));

        Alerte? annuaireNonSauvegarde = ReglesAlertes.AnnuaireNonSauvegarde(
            (int)annuaire.Compte(), annuaire.DerniereSauvegarde(), aujourdhui, maintenant);
        if (annuaireNonSauvegarde is not null) alertes.Add(annuaireNonSauvegarde);

        // Trouver's result is judged by Ouverture, and the verdict's flag and line are handed to
        // the rule, which decides whether an alert exists.
        VerdictPgHba verdict = decouverte.Ouverture(decouverte.Trouver());
        Alerte? baseOuverte = ReglesAlertes.BaseOuverte(verdict.Ouverture, verdict.Ligne, maintenant);
        if (baseOuverte is not null) alertes.Add(baseOuverte);

        // The cache returns only the alerts it had not recorded before; duplicates across passes
        // are filtered there, not here.
        IReadOnlyList<Alerte> nouvelles = cache.EnregistrerAlertes(alertes);
        cache.PurgerAlertes(Garde);

        // Facts present at the first pass are recorded as known and will never count as new, so
        // they are never pushed.
        bool premierPassageFait = cache.LireRepere(ReperePremierPassage) == "oui";
        if (!premierPassageFait)
        {
            cache.EcrireRepere(ReperePremierPassage, "oui");
            journal.LogInformation(
                "Premier passage des alertes : {Nombre} fait(s) enregistré(s), aucun poussé.",
                nouvelles.Count);
            return Array.Empty<Alerte>();
        }
        var enAttente = System.Text.Json.JsonSerializer.Deserialize<List<Alerte>>(
            cache.LireRepere(RepereAPousser) ?? "[]", ProtocoleJson.Options)!;
        if (nouvelles.Count == 0 && enAttente.Count == 0) return Array.Empty<Alerte>();

        journal.LogInformation("{Nombre} alerte(s) nouvelle(s).", nouvelles.Count);
        // Only the pushed copy is sorted by Ordonner; the returned list keeps the order given by
        // the cache. A failed push keeps its alerts for the next pass.
        var aPousser = enAttente.Concat(nouvelles).ToList();
        bool pousse = await push.PousserAsync(ReglesAlertes.Ordonner(aPousser), jeton);
        cache.EcrireRepere(RepereAPousser, pousse ? null : System.Text.Json.JsonSerializer.Serialize(aPousser, ProtocoleJson.Options));
        return nouvelles;
    }

    /// <summary>
    /// Stale-list alerts come only from a reachable base; an unreachable one gives no alert here
    /// rather than failing the pass.
    /// </summary>
    private async Task<IEnumerable<Alerte>> ChifaPerimeAsync(
        DateOnly aujourdhui, DateTimeOffset maintenant, CancellationToken jeton)
    {
        EtatPoste etat = await lecteur.EtatPosteAsync(aujourdhui, jeton);
        if (!etat.BaseJoignable) return Array.Empty<Alerte>();
        return ReglesAlertes.ChifaPerime(etat.Listes, maintenant);
    }

    private async Task<IEnumerable<Alerte>> ControleMedicalAsync(
        DateOnly aujourdhui, DateTimeOffset maintenant, CancellationToken jeton)
    {
        var alertes = new List<Alerte>();
        IReadOnlyList<LecteurChifa.AvisCm> avis = await lecteur.AvisControleMedicalAsync(JoursAvisCm, jeton);
        foreach (LecteurChifa.AvisCm un in avis)
        {
            // Each raw decision is mapped through DecisionControleMedical and its date converted
            // by ReelleJour; the rule returns null when the notice deserves no alert.
            DecisionCm decision = DecisionControleMedical.Depuis(un.Decision);
            Alerte? alerte = ReglesAlertes.AvisControleMedical(
                un.NumFact, decision, DatesChifa.ReelleJour(un.DateCm), maintenant);
            if (alerte is not null) alertes.Add(alerte);
        }

        (int nombre, int? jours) = await lecteur.DemandesCmSansReponseAsync(aujourdhui, jeton);
        // One summary alert for all unanswered requests, built from their count and the day figure
        // returned with it.
        Alerte? sansReponse = ReglesAlertes.DemandesCmSansReponse(nombre, jours, aujourdhui, maintenant);
        if (sansReponse is not null) alertes.Add(sansReponse);
        return alertes;
    }

    private async Task<IEnumerable<Alerte>> DroitsAsync(
        DateOnly aujourdhui, DateTimeOffset maintenant, CancellationToken jeton)
    {
        int nombre = await lecteur.DroitsQuiExpirentAsync(JoursDroits, jeton);
        Alerte? alerte = ReglesAlertes.DroitsQuiExpirent(nombre, JoursDroits, aujourdhui, maintenant);
        // Zero or one alert, depending on whether the rule returns one for this count.
        return alerte is not null ? [alerte] : [];
    }

    private async Task<IEnumerable<Alerte>> ArgentAsync(
        DateOnly aujourdhui, DateTimeOffset maintenant, CancellationToken jeton)
    {
        CreancesResume resume = await creances.CreancesAsync(aujourdhui, jeton);
        var alertes = new List<Alerte>();
        foreach (BordereauCreance bordereau in resume.Bordereaux)
        {
            // Verdicts are compared as exact strings. A "Paye" bordereau without MontantPaye
            // matches neither branch and gives no alert.
            if (bordereau.Verdict == "Paye" && bordereau.MontantPaye is decimal montant)
            {
                alertes.Add(ReglesAlertes.BordereauPaye(bordereau.NumBord, montant, maintenant));
                continue;
            }
            if (bordereau.Verdict == "NonPaye")
            {
                // Unpaid bordereaux alert only when the rule accepts their age and amount due.
                Alerte? alerte = ReglesAlertes.CreanceAgee(
                    bordereau.NumBord, bordereau.AgeJours, bordereau.Du, maintenant);
                if (alerte is not null) alertes.Add(alerte);
            }
        }
        return alertes;
    }

    private async Task<IEnumerable<Alerte>> RupturesAsync(
        DateOnly aujourdhui, DateTimeOffset maintenant, CancellationToken jeton)
    {
        var alertes = new List<Alerte>();
        IReadOnlyList<LecteurChifa.RuptureSignalee> ruptures = await lecteur.RupturesNonTransmisesAsync(jeton);
        foreach (LecteurChifa.RuptureSignalee rupture in ruptures)
        {
            // Reports whose date ReelleJour cannot convert are skipped.
            if (DatesChifa.ReelleJour(rupture.SignaleLe) is not DateOnly signaleLe) continue;
            // Age in whole days: a report from yesterday gives 1, one from today gives 0.
            int ageJours = aujourdhui.DayNumber - signaleLe.DayNumber;
            Alerte? alerte = ReglesAlertes.RuptureNonTransmise(rupture.CodeMedic, signaleLe, ageJours, maintenant);
            if (alerte is not null) alertes.Add(alerte);
        }
        return alertes;
    }
}

/// <summary>
/// Veilleur de santé du poste : il ne fait que lire et comparer, et tolère qu'un
/// relevé échoue à un cycle sans renoncer.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class VeilleurPoste(
    ReglagesAgent reglages,
    LecteurChifa lecteur,
    TraiteurRequetes traiteur,
    ServiceCreances creances,
    MiroirListeNoire miroir,
    ILogger<VeilleurPoste> journal) : BackgroundService
{
    /// <summary>
    /// The three refresh steps are isolated from each other, so a failure in claims does not
    /// prevent the mirror refresh, and each cycle waits at least 60 seconds.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken jeton)
    {
        try { await Task.Delay(TimeSpan.FromSeconds(20), jeton); }
        catch (OperationCanceledException) { return; }

        // Set once the schema check gets any answer, so the check is not repeated afterwards.
        var schemaVerifie = false;
        while (!jeton.IsCancellationRequested)
        {
            if (!schemaVerifie)
            {
                schemaVerifie = await VerifierSchemaAsync(jeton);
            }
            await ReleverAsync(jeton);
            try { await creances.RafraichirAsync(jeton); }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                journal.LogWarning(e, "Rafraîchissement des créances interrompu.");
            }
            try { await miroir.RafraichirSiNecessaireAsync(jeton); }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                journal.LogWarning(e, "Miroir de la liste noire non rafraîchi.");
            }
            try
            {
                // Floor of 60 seconds: a setting of 30 gives 60, and 300 stays 300.
                await Task.Delay(TimeSpan.FromSeconds(Math.Max(60, reglages.SecondesEntreReleves)), jeton);
            }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>
    /// Compare, sans bloquer, le schéma CHIFA à celui attendu : un écart s'alerte
    /// sans interdire la surveillance. Rejoué à chaque tour jusqu'à obtenir une
    /// réponse, puis plus.
    /// </summary>
    private async Task<bool> VerifierSchemaAsync(CancellationToken jeton)
    {
        // Returns true whenever the query answers, even with missing columns, so a mismatch is
        // logged once; false only when the query throws, and the next cycle retries.
        try
        {
            IReadOnlyList<string> manquantes = await lecteur.VerifierSchemaAsync(jeton);
            if (manquantes.Count == 0)
            {
                journal.LogInformation("Schéma CHIFA conforme à ce que l'agent attend.");
                return true;
            }
            journal.LogError(
                "Schéma CHIFA inattendu — colonnes absentes : {Manquantes}. Les services concernés resteront muets.",
                string.Join(", ", manquantes));
            return true;
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // Only the message is logged here, not the exception with its stack.
            journal.LogWarning("Vérification du schéma impossible pour l'instant ({Message}).", e.Message);
            return false;
        }
    }

    /// <summary>
    /// Relève état du poste et bilans par les mêmes implémentations que les
    /// requêtes. Seul l'état du poste est examiné : une base injoignable ou des
    /// listes en retard sont signalées dans le journal.
    /// </summary>
    private async Task ReleverAsync(CancellationToken jeton)
    {
        // "etat-poste" is read first. A failed response, or an unreachable base, ends the reading
        // for this cycle. The two summaries are requested but their content is not examined.
        foreach (string type in new[] { "etat-poste", "resume-jour", "resume-mois" })
        {
            if (jeton.IsCancellationRequested) return;
            Reponse reponse = await traiteur.TraiterAsync(new Requete(type, null, Protocole.Version), jeton);
            if (!reponse.Ok)
            {
                journal.LogWarning("Relevé {Type} indisponible : {Erreur}", type, reponse.Erreur);
                return;
            }
            if (type != "etat-poste") continue;
            var etat = reponse.Lire<EtatPoste>();
            // A state that cannot be read from the response is ignored rather than treated as an
            // error.
            if (etat is null) continue;
            if (!etat.BaseJoignable)
            {
                journal.LogWarning("Base CHIFA injoignable : {Diagnostic}", etat.Diagnostic);
                return;
            }
            // Pire yields the worst verdict. The detail leaves out lists that are up to date or of
            // unknown age.
            string pire = FraicheurListes.Pire(etat.Listes);
            if (pire != "a-jour")
            {
                IEnumerable<string> detail = etat.Listes
                    .Where(l => l.Verdict is not "a-jour" and not "inconnue")
                    .Select(l => $"{l.Nom} ({l.AgeJours} j)");
                journal.LogWarning("Listes CHIFA en retard : {Listes}", string.Join(", ", detail));
            }
        }
    }
}
