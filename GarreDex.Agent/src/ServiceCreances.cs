/*
 * Keeps track of claim batches the funds still owe: the background refresh polls the CNAS batch
 * status for a capped number of batches per pass and stores each verdict as JSON under a per-batch
 * cache key. The summary read never calls the CNAS; it reads those stored verdicts to classify
 * each batch, age it and total the amounts. The rejections read queries the CNAS payment journal
 * on demand and matches it against the batch's invoices. The cache key format is the only state
 * the refresh and the two reads share.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;

using GarreDex.Protocol;

namespace GarreDex.Agent;

/// <summary>
/// Créances du comptoir : ce que les caisses doivent rembourser et ce qu'elles tardent à
/// verser.
///
/// Côté CNAS : l'état bordereau enregistre l'encours. L'agent ne le lit pas à chaque
/// lecture : service de fond, un bordereau par demande, dans la limite de
/// <see cref="AppelsParPassage"/> par passage, trié par ancienneté. Le DERNIER verdict
/// survit au redémarrage (cache).
///
/// Seuls les bordereaux sur lesquels la CNAS peut répondre sont sondés ; la CASNOS en est
/// exclue.
/// </summary>
public sealed class ServiceCreances(
    LecteurChifa lecteur, ServiceCnas cnas, CacheAgent cache, ILogger<ServiceCreances> journal)
{
    // Bordereaux sondés par passage.
    const int AppelsParPassage = 12;

    /// <summary>
    /// Garde un verdict tant qu'il est frais : 30 jours pour un verdict de paiement,
    /// douze heures pour tout autre verdict, qui peut changer rapidement.
    /// </summary>
    static readonly TimeSpan FraicheurPaye = TimeSpan.FromDays(30);
    static readonly TimeSpan FraicheurNonPaye = TimeSpan.FromHours(12);

    /// <summary>
    /// Builds one line per owed batch, then totals and sorts them. Age is today minus the reference
    /// date, floored at zero: a reference date 40 days back gives 40, and one in the future gives
    /// 0. A batch with no reference date has a null age.
    /// </summary>
    public async Task<CreancesResume> CreancesAsync(DateOnly aujourdhui, CancellationToken jeton)
    {
        var brut = await lecteur.BordereauxACreanceAsync(jeton).ConfigureAwait(false);
        var lignes = new List<BordereauCreance>();
        DateTimeOffset? derniere = null;

        foreach (var b in brut)
        {
            var organisme = Organismes.Depuis(b.CodeCentre);
            var (date, source) = AncienneteCreances.DateDeReference(b.Cloture, b.DerniereFacture);
            int? age = date is { } d
                ? Math.Max(0, aujourdhui.DayNumber - d.DayNumber) : null;

            VerdictGarde? garde = null;
            // Only funds the CNAS can answer for have a stored verdict read. The latest query time
            // among those verdicts becomes the "last checked" stamp of the summary.
            if (Organismes.CnasPeutRepondre(organisme))
            {
                garde = LireVerdict(b.NumBord);
                if (garde is not null
                    && (derniere is null || garde.InterrogeLe > derniere.Value))
                {
                    derniere = garde.InterrogeLe;
                }
            }

            // Verdict strings come from the cache, where they were written with the enum's
            // ToString(). That is why the nameof comparisons below match them.
            var verdict = organisme == Organisme.Casnos
                ? VerdictPaiement.SansObjet.ToString()
                : garde?.Verdict ?? VerdictPaiement.Inconnu.ToString();

            var resume = organisme == Organisme.Casnos
                ? "La CASNOS ne répond pas au suivi des bordereaux de la CNAS : son règlement "
                  + "se vérifie sur ses propres relevés."
                : Resumer(garde);

            lignes.Add(new BordereauCreance(
                b.NumBord, b.CodeCentre, organisme.ToString(), b.Du, b.Vire,
                garde?.Montant, date, source.ToString(), age,
                verdict, resume, garde?.InterrogeLe));
        }

        // Only these three verdicts are counted. A batch whose verdict is Paye, or any other
        // value, falls into none of the lists and adds to no total.
        var prouvees = lignes.Where(l => l.Verdict == nameof(VerdictPaiement.NonPaye)).ToList();
        var attente = lignes.Where(l => l.Verdict == nameof(VerdictPaiement.Inconnu)).ToList();
        var casnos = lignes.Where(l => l.Verdict == nameof(VerdictPaiement.SansObjet)).ToList();

        // false sorts before true, so batches with a known age come first, oldest first, with ties
        // broken by batch number. Batches with no age go last.
        var ordonnees = lignes
            .OrderBy(l => l.AgeJours is null)
            .ThenByDescending(l => l.AgeJours ?? 0)
            .ThenBy(l => l.NumBord, StringComparer.Ordinal)
            .ToList();

        // Montant mensuel typique, tiré des montants mensuels. Un calcul qui échoue ne doit
        // pas faire perdre le reste du résumé.
        decimal? moisTypique = null;
        // Cancellation is left out of the filter so it still propagates. Any other failure only
        // leaves the typical month null.
        try
        {
            var mensuels = await lecteur.MontantsMensuelsAsync(jeton).ConfigureAwait(false);
            moisTypique = Protocol.Presentation.Significations.MoisTypique(mensuels);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            journal.LogDebug(e, "Mois typique indisponible : le total des créances restera nu.");
        }

        // The age breakdown covers only batches proven unpaid. Pending and CASNOS batches are
        // reported apart, by count and sum.
        return new CreancesResume(
            prouvees.Sum(l => l.Du),
            attente.Sum(l => l.Du),
            attente.Count,
            casnos.Count,
            casnos.Sum(l => l.Du),
            AncienneteCreances.Repartir(prouvees),
            ordonnees,
            derniere,
            Avertir(attente.Count, casnos.Count),
            moisTypique);
    }

    /// <summary>
    /// Returns null when both counts are zero. With 2 pending batches and no CASNOS batch, only the
    /// first sentence is produced.
    /// </summary>
    private static string? Avertir(int enAttente, int casnos)
    {
        var phrases = new List<string>();
        if (enAttente > 0)
            phrases.Add($"{Protocol.Presentation.Accord.Nom(enAttente, "bordereau", "bordereaux")} " +
                        $"pas encore {Protocol.Presentation.Accord.Mot(enAttente, "vérifié")} auprès " +
                        "de la CNAS : leur montant n'est pas compté dans le total.");
        if (casnos > 0)
            phrases.Add($"{Protocol.Presentation.Accord.Nom(casnos, "bordereau", "bordereaux")} CASNOS. " +
                        "La CASNOS ne répond pas au suivi des bordereaux de la CNAS : son règlement " +
                        "se vérifie sur ses propres relevés.");
        return phrases.Count == 0 ? null : string.Join(" ", phrases);
    }

    /// <summary>
    /// La phrase du verdict : tirée des dates rendues par l'état bordereau quand le verdict
    /// gardé les porte, sinon le résumé gardé.
    /// </summary>
    private static string? Resumer(VerdictGarde? garde)
        => garde switch
        {
            null => null,
            { Dates: { } dates } => EtatBordereauCnas.Resumer(dates, garde.Montant),
            _ => garde.Resume,
        };

    /// <summary>
    /// Dernier verdict gardé, conservé entre deux redémarrages. LECTURE SANS ÂGE : c'est
    /// <see cref="ADemander(VerdictGarde?, DateTimeOffset)"/> qui juge la fraîcheur, la vue
    /// peut donc montrer le dernier verdict quel que soit son âge.
    /// </summary>
    private VerdictGarde? LireVerdict(string numBord)
    {
        var json = cache.LireAgregat(Cle(numBord), TimeSpan.MaxValue);
        if (json is null) return null;
        // Unreadable JSON is treated as no verdict. ADemander then returns true, so the batch is
        // polled again.
        try { return JsonSerializer.Deserialize<VerdictGarde>(json, ProtocoleJson.Options); }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Le verdict gardé n'épargne l'appel que s'il porte des dates et reste frais :
    /// <see cref="FraicheurPaye"/> pour un paiement, <see cref="FraicheurNonPaye"/> sinon.
    /// </summary>
    public static bool ADemander(VerdictGarde? garde, DateTimeOffset maintenant)
    {
        // With no verdict, or a verdict without dates, the batch is always polled again.
        if (garde is null) return true;              // jamais sondé
        if (garde.Dates is null) return true;        // verdict sans dates
        var fraicheur = garde.Verdict == nameof(VerdictPaiement.Paye)
            ? FraicheurPaye : FraicheurNonPaye;
        // The check is a strict comparison. A Paye verdict queried 31 days ago is stale (31 > 30
        // days). A NonPaye verdict queried 5 hours ago is still fresh (5 < 12 hours). One exactly
        // at the limit counts as fresh.
        return maintenant - garde.InterrogeLe > fraicheur;
    }

    /// <summary>
    /// Reads the cache once per batch. The stored time was also taken from DateTimeOffset.Now, and
    /// DateTimeOffset subtraction compares instants, so offsets do not skew the age.
    /// </summary>
    private bool ADemander(string numBord) => ADemander(LireVerdict(numBord), DateTimeOffset.Now);

    /// <returns>le nombre de bordereaux interrogés ce passage (0 si rien à faire).</returns>
    public async Task<int> RafraichirAsync(CancellationToken jeton)
    {
        var codePs = await lecteur.CodePsAsync(jeton).ConfigureAwait(false);
        // Sans code PS numérique, la CNAS n'est pas interrogée.
        if (ServiceCnas.JetonIdentification(codePs) is null)
        {
            journal.LogWarning("Code PS absent ou non numérique : la CNAS ne sera pas interrogée.");
            return 0;
        }

        // The batch list is fetched only after the PS code check succeeds, so a missing code costs
        // no read.
        var brut = await lecteur.BordereauxACreanceAsync(jeton).ConfigureAwait(false);
        // Le plus ancien d'abord, d'après sa dernière facture ; sans facture datée, le
        // bordereau passe en dernier.
        var aDemander = brut
            .Where(b => Organismes.CnasPeutRepondre(Organismes.Depuis(b.CodeCentre)))
            .Where(b => ADemander(b.NumBord))
            .OrderBy(b => b.DerniereFacture ?? DateTime.MaxValue)
            .Take(AppelsParPassage)
            .ToList();

        int appels = 0;
        foreach (var b in aDemander)
        {
            // Cancellation is checked between calls. Breaking out still returns the count of calls
            // made so far.
            if (jeton.IsCancellationRequested) break;
            var r = await cnas.EtatBordereauAsync(codePs, b.NumBord, jeton).ConfigureAwait(false);
            // The counter rises before the result is checked, so failed calls are counted and
            // logged too.
            appels++;
            if (r is not { Ok: true, Valeur: { } etat })
            {
                journal.LogDebug("Bordereau {Bordereau} : {Erreur}", b.NumBord, r.Erreur);
                continue;
            }
            // An Inconnu answer is not stored. The old verdict stays missing or stale, so the
            // batch is picked again on the next pass.
            if (etat.Verdict == VerdictPaiement.Inconnu) continue;
            // The stored verdict leaves Resume null. Resumer builds its sentence from Dates when
            // they are present.
            cache.EcrireAgregat(Cle(b.NumBord), JsonSerializer.Serialize(
                new VerdictGarde(etat.Verdict.ToString(), etat.Montant,
                                 DateTimeOffset.Now, etat.Dates),
                ProtocoleJson.Options));
        }
        if (appels > 0)
            journal.LogInformation("CNAS interrogée pour {Bordereaux}.",
                Protocol.Presentation.Accord.Nom(appels, "bordereau", "bordereaux"));
        return appels;
    }

    /// <summary>
    /// Both LireVerdict and RafraichirAsync use this key, so changing the prefix orphans every
    /// stored verdict.
    /// </summary>
    internal static string Cle(string numBord) => "cnas:" + numBord;

    /// <summary>
    /// Verdict gardé pour la phrase montrée à l'utilisatrice : verdict, montant, quand on
    /// l'a établi, et les dates rendues par la CNAS.
    /// </summary>
    public sealed record VerdictGarde(
        string Verdict,
        decimal? Montant,
        DateTimeOffset InterrogeLe,
        IReadOnlyList<string>? Dates = null,
        string? Resume = null);

    /// <summary>
    /// Onglet REJETS : rapproche les factures d'un bordereau du journal de paiement de la
    /// CNAS, interrogé sous le code centre du bordereau. Quand la CNAS ne peut pas
    /// répondre, les factures sont rendues sans paiement, avec une note qui dit pourquoi.
    /// </summary>
    public async Task<RejetsBordereau> RejetsAsync(string numBord, string codeCentre,
                                                   CancellationToken jeton)
    {
        // Invoices are read first so every early return below can still list them, with no
        // payments and an explanatory note.
        var factures = await lecteur.FacturesDuBordereauAsync(numBord, jeton)
                                    .ConfigureAwait(false);
        // Passes an empty payment list and false for the published flag, so nothing is shown as
        // paid or rejected.
        RejetsBordereau Sans(string note) =>
            RapprochementBordereau.Rapprocher(numBord, factures, [], false, note);

        if (Organismes.Depuis(codeCentre) == Organisme.Casnos)
            return Sans("La CASNOS ne répond pas au suivi des bordereaux de la CNAS : son "
                      + "règlement se vérifie sur ses propres relevés.");

        var codePs = await lecteur.CodePsAsync(jeton).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(codeCentre)
            || ServiceCnas.JetonIdentification(codePs) is null)
            return Sans("Impossible d'interroger la CNAS : code PS ou centre manquant.");

        // Reaching this call means the PS code passed the identification check above.
        var r = await cnas.JournalAsync(codePs!, numBord, codeCentre, jeton)
                          .ConfigureAwait(false);
        if (r is not { Ok: true, Valeur: { } journal })
            return Sans(r.Erreur);

        // An unpublished journal means the fund has not processed the batch. Matching it now would
        // show every invoice as unpaid.
        if (!journal.Publie)
            return Sans("La CNAS n'a pas encore traité ce bordereau : ses factures sont en "
                      + "attente, pas rejetées.");

        // Journal lines without an invoice number cannot be matched to an invoice, so they are
        // dropped.
        var payees = journal.DetailJournal
            .Where(l => !string.IsNullOrWhiteSpace(l.NumFact))
            .Select(l => new PaiementCnas(l.NumFact!, l.Encaisse))
            .ToList();
        // The published flag is true here, and the journal's payment date is passed along for
        // display.
        return RapprochementBordereau.Rapprocher(
            numBord, factures, payees, true, null,
            journal.DatePaiement);
    }
}
