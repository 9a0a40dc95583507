/*
 * Turns each server request into a Reponse by dispatching on its type string to the Chifa reader,
 * the claims service, the blacklist mirror, the phone directory or the agent cache. Aggregate
 * readings go through EnCacheAsync, which keeps their JSON under a key for two minutes so that
 * repeated requests reuse one computation. Patient sheets and renewal lists are read first and
 * then enriched with numbers from the phone directory. Any failure other than cancellation is
 * logged and turned into a failure response.
 */
using System.Text.Json;
using GarreDex.Protocol;

namespace GarreDex.Agent;

/// <summary>
/// Exécute les requêtes du serveur et produit les réponses. Chaque lecture est servie depuis le cache
/// de l'agent quand il est encore frais : les panneaux se rafraîchissent ensemble, on paie donc la
/// lecture une seule fois et pas une par salarié du cabinet.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class TraiteurRequetes
{
    /// <summary>Durée de vie d'une lecture mise en cache.</summary>
    private static readonly TimeSpan DureeCache = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Alerts returned for "alertes" are the cached ones from the last 30 days, at most 100, before
    /// ReglesAlertes orders them.
    /// </summary>
    private static readonly TimeSpan FenetreAlertes = TimeSpan.FromDays(30);

    private readonly LecteurChifa _lecteur;
    private readonly ServiceCreances _creances;
    private readonly MiroirListeNoire _miroir;
    private readonly CacheAgent _cache;
    private readonly AnnuaireTelephones _annuaire;
    private readonly ILogger<TraiteurRequetes> _journal;

    public TraiteurRequetes(
        LecteurChifa lecteur,
        ServiceCreances creances,
        MiroirListeNoire miroir,
        CacheAgent cache,
        AnnuaireTelephones annuaire,
        ILogger<TraiteurRequetes> journal)
    {
        _lecteur = lecteur;
        _creances = creances;
        _miroir = miroir;
        _cache = cache;
        _annuaire = annuaire;
        _journal = journal;
    }

    /// <summary>Traite une requête ; ne lève pas d'exception, toute erreur devient une réponse d'échec.</summary>
    public async Task<Reponse> TraiterAsync(Requete requete, CancellationToken jeton)
    {
        // This check sits outside the try, so a null request throws to the caller instead of
        // becoming a failure response.
        ArgumentNullException.ThrowIfNull(requete);
        try
        {
            // The day is taken once from the local clock and shared by every handler of this
            // request. It also shapes cache keys: "resume-jour" keys carry the full day and
            // "resume-mois" keys the month, so yesterday's entry is never read under today's key.
            // Keys such as "etat-poste", "bordereaux" or "creances" carry no date and rely only on
            // the two-minute lifetime.
            var aujourdhui = DateOnly.FromDateTime(DateTime.Now);
            // Searches, sheets, invoices and rejections are not cached. For searches, a null
            // argument becomes an empty string. An unknown type gets a failure asking for an agent
            // update.
            return requete.Type switch
            {
                "ping" => Reponse.Succes(new { pong = DateTimeOffset.Now }),
                "etat-poste" => await EnCacheAsync("etat-poste",
                    () => _lecteur.EtatPosteAsync(aujourdhui, jeton), jeton).ConfigureAwait(false),
                "resume-jour" => await EnCacheAsync(FormattableString.Invariant($"resume-jour:{aujourdhui:yyyy-MM-dd}"),
                    () => _lecteur.ResumeJourAsync(aujourdhui, jeton), jeton).ConfigureAwait(false),
                "resume-mois" => await EnCacheAsync(FormattableString.Invariant($"resume-mois:{aujourdhui:yyyy-MM}"),
                    () => _lecteur.ResumeMoisAsync(aujourdhui.Year, aujourdhui.Month, jeton), jeton).ConfigureAwait(false),
                "bordereaux" => await EnCacheAsync("bordereaux",
                    () => _lecteur.BordereauxAsync(aujourdhui, jeton), jeton).ConfigureAwait(false),
                "creances" => await EnCacheAsync("creances",
                    () => _creances.CreancesAsync(aujourdhui, jeton), jeton).ConfigureAwait(false),
                "rejets-bordereau" => await RejetsAsync(requete.Argument, jeton).ConfigureAwait(false),
                "chercher-beneficiaire" => Reponse.Succes(
                    await _lecteur.ChercherBeneficiairesAsync(requete.Argument ?? string.Empty, jeton)
                        .ConfigureAwait(false)),
                "fiche-patient" => await FichePatientAsync(requete.Argument, aujourdhui, jeton)
                    .ConfigureAwait(false),
                "liste-noire" => Reponse.Succes(_miroir.Consulter(requete.Argument)),
                "chercher-medicament" => Reponse.Succes(
                    await _lecteur.ChercherMedicamentAsync(requete.Argument ?? string.Empty, jeton)
                        .ConfigureAwait(false)),
                "fiche-medicament" => await FicheMedicamentAsync(requete.Argument, jeton)
                    .ConfigureAwait(false),
                "activite" => await EnCacheAsync("activite",
                    () => _lecteur.ActiviteAsync(jeton), jeton).ConfigureAwait(false),
                "journal-cm" => await EnCacheAsync("journal-cm",
                    () => _lecteur.JournalControleMedicalAsync(aujourdhui, 120, jeton), jeton).ConfigureAwait(false),
                "avis-cm" => await AvisCmAsync(requete.Argument, jeton).ConfigureAwait(false),
                "renouvellements" => await RenouvellementsAsync(aujourdhui, jeton).ConfigureAwait(false),
                "prescripteurs" => await EnCacheAsync("prescripteurs",
                    () => _lecteur.OrigineAsync(jeton), jeton).ConfigureAwait(false),
                "enregistrer-telephone" => EnregistrerTelephone(requete.Argument),
                "facture" => await FactureAsync(requete.Argument, jeton).ConfigureAwait(false),
                "journal-factures" => Reponse.Succes(
                    await _lecteur.JournalFacturesAsync(requete.Argument, 40, jeton).ConfigureAwait(false)),
                "alertes" => Reponse.Succes(new AlertesResume(
                    ReglesAlertes.Ordonner(_cache.AlertesRecentes(FenetreAlertes, 100)), DateTimeOffset.Now, null)),
                _ => Reponse.Echec($"Requête inconnue de cet agent : « {requete.Type} ». Mettez l'agent à jour."),
            };
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so that a cancelled request is not reported as a failed
            // reading.
            throw;
        }
        catch (Exception erreur)
        {
            // The full exception stays in the local log. The server only receives a generic
            // message.
            _journal.LogError(erreur, "Requête {Type} en échec.", requete.Type);
            return Reponse.Echec("La lecture a échoué sur le poste. Réessayez dans un instant.");
        }
    }

    private async Task<Reponse> FichePatientAsync(string? argument, DateOnly aujourdhui, CancellationToken jeton)
    {
        // The argument must be "NSS|rank" with exactly two parts, so "A" and "A|B|C" are both
        // rejected. Only the NSS must be non-blank; the rank is passed on as is, even when empty.
        var morceaux = (argument ?? string.Empty).Split('|');
        if (morceaux.Length != 2 || string.IsNullOrWhiteSpace(morceaux[0]))
            return Reponse.Echec("Il faut le NSS et le rang du bénéficiaire.");

        var fiche = await _lecteur.FichePatientAsync(morceaux[0], morceaux[1], aujourdhui, jeton)
            .ConfigureAwait(false);

        // Le numéro saisi en cabinet n'est pas dans la base Chifa : l'annuaire de l'agent ajoute donc le sien.
        return fiche is null
            ? Reponse.Echec("Bénéficiaire introuvable.")
            : Reponse.Succes(fiche with { Telephone = _annuaire.Lire(morceaux[0], morceaux[1]) });
    }

    private async Task<Reponse> RenouvellementsAsync(DateOnly aujourdhui, CancellationToken jeton)
    {
        // The cached list has no phone numbers; they are added after every read. A number saved in
        // the directory therefore appears on the next request, even while the cached list is still
        // fresh.
        var brut = await EnCacheAsync("renouvellements",
            () => _lecteur.RenouvellementsAsync(aujourdhui, jeton), jeton).ConfigureAwait(false);
        // A failed reading is returned unchanged.
        if (!brut.Ok) return brut;

        // If the payload cannot be read back as ResumeRenouvellements, the cached response is
        // returned as it is.
        var resume = brut.Lire<ResumeRenouvellements>();
        if (resume is null) return brut;

        // Patients from both lists are looked up in a single directory call.
        var patients = resume.AVenir.Concat(resume.EnRetard);
        var numeros = _annuaire.Lire(patients.Select(p => (p.NumAssure, p.RangAd)));
        // With no known numbers, the cached response is returned without being rebuilt.
        if (numeros.Count == 0) return brut;

        return Reponse.Succes(resume with
        {
            AVenir = [.. resume.AVenir.Select(p => AvecTelephone(p, numeros))],
            EnRetard = [.. resume.EnRetard.Select(p => AvecTelephone(p, numeros))],
        });
    }

    /// <summary>
    /// Numbers are keyed by BeneficiaireChifa.Cle of NSS and rank. A patient without an entry is
    /// returned untouched, keeping whatever Telephone it already had.
    /// </summary>
    private static PatientRenouvellement AvecTelephone(
        PatientRenouvellement patient, IReadOnlyDictionary<string, string> numeros) =>
        numeros.TryGetValue(BeneficiaireChifa.Cle(patient.NumAssure, patient.RangAd), out var tel)
            ? patient with { Telephone = tel }
            : patient;

    private Reponse EnregistrerTelephone(string? argument)
    {
        // The split is limited to three parts, so everything after the second '|' stays whole as
        // the phone value. For "A|B" the phone passed to Ecrire is null, and for "A|B|C" it is
        // "C".
        var morceaux = (argument ?? string.Empty).Split('|', 3);
        if (morceaux.Length < 2 || string.IsNullOrWhiteSpace(morceaux[0]))
            return Reponse.Echec("Il faut le NSS et le rang du bénéficiaire.");

        try
        {
            // Only an ArgumentException from Ecrire becomes a failure carrying its message. Other
            // exceptions reach the generic handler in TraiterAsync.
            var enregistre = _annuaire.Ecrire(morceaux[0], morceaux[1], morceaux.Length > 2 ? morceaux[2] : null);
            // The reply carries what Ecrire returns, not the raw input.
            return Reponse.Succes(new { telephone = enregistre });
        }
        catch (ArgumentException erreur)
        {
            return Reponse.Echec(erreur.Message);
        }
    }

    private async Task<Reponse> FicheMedicamentAsync(string? numEnr, CancellationToken jeton)
    {
        // Blank input fails before any read. A null sheet means the code is absent from the
        // catalogue.
        if (string.IsNullOrWhiteSpace(numEnr)) return Reponse.Echec("Code CNAS manquant.");
        var fiche = await _lecteur.LireMedicamentAsync(numEnr, jeton).ConfigureAwait(false);
        return fiche is null
            ? Reponse.Echec("Ce code CNAS n'existe pas dans le catalogue du poste.")
            : Reponse.Succes(fiche);
    }

    private async Task<Reponse> FactureAsync(string? numFact, CancellationToken jeton)
    {
        if (string.IsNullOrWhiteSpace(numFact)) return Reponse.Echec("Numéro de facture manquant.");
        var facture = await _lecteur.FactureAsync(numFact, jeton).ConfigureAwait(false);
        return facture is null
            ? Reponse.Echec("Cette facture n'existe pas dans la base du poste.")
            : Reponse.Succes(facture);
    }

    private async Task<Reponse> AvisCmAsync(string? numFact, CancellationToken jeton)
    {
        // A null result from AvisCmAsync is reported as an invoice that never went through the
        // medical check.
        if (string.IsNullOrWhiteSpace(numFact)) return Reponse.Echec("Numéro de facture manquant.");
        var avis = await _lecteur.AvisCmAsync(numFact, jeton).ConfigureAwait(false);
        return avis is null
            ? Reponse.Echec("Cette facture n'est pas passée au contrôle médical.")
            : Reponse.Succes(avis);
    }

    private async Task<Reponse> RejetsAsync(string? numBord, CancellationToken jeton)
    {
        if (string.IsNullOrWhiteSpace(numBord)) return Reponse.Echec("Numéro de bordereau manquant.");
        // The slip list is read only to find the slip's centre code. The trimmed number is used
        // both for the match and for the query. An unknown slip passes a null centre to
        // RejetsAsync.
        var liste = await _lecteur.BordereauxACreanceAsync(jeton).ConfigureAwait(false);
        var centre = liste.FirstOrDefault(b => b.NumBord == numBord.Trim())?.CodeCentre;
        var rejets = await _creances.RejetsAsync(numBord.Trim(), centre, jeton).ConfigureAwait(false);
        return Reponse.Succes(rejets);
    }

    /// <summary>
    /// Sert une lecture depuis le cache quand il est frais, sinon la calcule et la garde.
    /// </summary>
    private async Task<Reponse> EnCacheAsync<T>(string cle, Func<Task<T>> calcul, CancellationToken jeton)
    {
        // An entry is only read back if it is younger than DureeCache. A null result leads to
        // recomputation.
        var enCache = _cache.LireAgregat(cle, DureeCache);
        if (enCache is not null)
        {
            try
            {
                // Clone detaches the element from the parsed document, so the response does not
                // depend on that document.
                return new Reponse(true, null, JsonDocument.Parse(enCache).RootElement.Clone());
            }
            catch (JsonException)
            {
                // Entrée illisible : on la recalcule.
            }
        }

        // Cancellation is checked once before the reading starts. After that, stopping depends on
        // the reader honouring the token.
        jeton.ThrowIfCancellationRequested();
        var resultat = await calcul().ConfigureAwait(false);
        // Results are serialised with the protocol options. Both fresh and cached responses are
        // parsed from this same text, so they always have the same shape.
        var json = JsonSerializer.Serialize(resultat, ProtocoleJson.Options);
        // Only a completed computation is stored. An exception from calcul skips this write, so a
        // failure is never cached, and an unreadable entry is overwritten here.
        _cache.EcrireAgregat(cle, json);
        return new Reponse(true, null, JsonDocument.Parse(json).RootElement.Clone());
    }
}
