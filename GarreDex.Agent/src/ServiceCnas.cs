/*
 * Queries the national insurance web service for a claim batch's status and its payment journal.
 * Each public call first checks its inputs and computes the day's token with JetonIdentification.
 * It then builds a GET request with escaped path segments and an Authorization header holding the
 * code and token, and sends it through one shared static HttpClient. Results come back as
 * Resultat<T>: either a value with no error, or no value with a message for the pharmacist. Only
 * cancellation requested by the caller escapes as an exception. JetonIdentification takes an
 * optional date, so the token can be checked for a fixed day.
 */
using System.Net.Http.Json;
using Microsoft.Extensions.Logging;
using GarreDex.Protocol;

namespace GarreDex.Agent;

/// <summary>
/// Interrogation du web service de la CNAS (<i>État d'un bordereau</i> et
/// <i>Journal de paiement</i>). Le service attend le Code PS dans le chemin de l'URL,
/// et un jeton dans l'en-tête <c>Authorization: &lt;Code PS&gt;:&lt;jeton&gt;</c>.
///
/// Le jeton est calculé chaque jour : F1 est formé des 8 premiers chiffres du Code PS,
/// et selon la date du jour :
/// <code>
/// JJMMAAAA mod 3 == 0  →  F2 = F1 − JJMMAAAA
/// JJMMAAAA mod 3 == 1  →  F2 = AAAAJJMM − F1
/// JJMMAAAA mod 3 == 2  →  F2 = F1 − MMAAAAJJ
/// jeton = |F2|
/// </code>
/// </summary>
public sealed class ServiceCnas(ILogger<ServiceCnas> journal, ReglagesAgent reglages)
{
    private readonly ILogger<ServiceCnas> _journal = journal;

    public const string UrlParDefaut = "https://elhanaa.cnas.dz/IDENTIFICATION_CNAS/webresources/ident_ws";

    /// <summary>
    /// Path segments are appended after a '/', so any trailing slash is removed first to avoid a
    /// double slash.
    /// </summary>
    private readonly string _url = (reglages.UrlCnas is { Length: > 0 } url ? url : UrlParDefaut).TrimEnd('/');

    /// <summary>« L'état d'un bordereau ». Le réseau et les erreurs sont renvoyés sous
    /// forme de <see cref="Resultat{T}"/> vide+message.</summary>
    public async Task<Resultat<EtatCnas>> EtatBordereauAsync(string codePs, string numBord, CancellationToken jeton)
    {
        if (string.IsNullOrWhiteSpace(numBord))
            return new Resultat<EtatCnas>(null, "Numéro de bordereau manquant.");
        // A null token (missing, short or non-numeric code) stops the call before any network
        // access.
        if (JetonIdentification(codePs) is not { } cle)
            return new Resultat<EtatCnas>(null, "Code PS absent ou non numérique : la CNAS ne peut pas être interrogée.");

        // The 30-second HttpClient timeout surfaces as an OperationCanceledException while the
        // caller's token is not cancelled, so it falls to the general catch and reads as
        // "injoignable"; only the caller's own cancellation is rethrown.
        try
        {
            // Escaping keeps each value as a single path segment even if it contains '/' or
            // spaces.
            var url = $"{_url}/etatBordPS/{Uri.EscapeDataString(codePs)}/{Uri.EscapeDataString(numBord.Trim())}";
            using var requete = new HttpRequestMessage(HttpMethod.Get, url);
            // The value "code:token" is not a standard scheme form, so it is added without
            // validation to be sent as is.
            requete.Headers.TryAddWithoutValidation("Authorization", $"{codePs}:{cle}");
            requete.Headers.TryAddWithoutValidation("Accept", "*/*");

            using var reponse = await Http.SendAsync(requete, jeton).ConfigureAwait(false);
            // The body is read before the status check; on a non-success status it is discarded
            // and only the numeric code is reported.
            var texte = (await reponse.Content.ReadAsStringAsync(jeton).ConfigureAwait(false)).Trim();
            if (!reponse.IsSuccessStatusCode) return new Resultat<EtatCnas>(null, $"La CNAS a répondu {(int)reponse.StatusCode}.");
            return new Resultat<EtatCnas>(EtatBordereauCnas.Analyser(texte), null);
        }
        catch (OperationCanceledException) when (jeton.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            _journal.LogDebug(ex, "Interrogation CNAS en échec pour {Bordereau}.", numBord);
            return new Resultat<EtatCnas>(null, "Service CNAS injoignable.");
        }
    }

    /// <summary>Le journal de paiement d'un bordereau.</summary>
    public async Task<Resultat<JournalPaiementCnas>> JournalAsync(string codePs, string numBord, string centrePs,
                                                                   CancellationToken jeton)
    {
        if (string.IsNullOrWhiteSpace(numBord) || string.IsNullOrWhiteSpace(centrePs))
            return new Resultat<JournalPaiementCnas>(null, "Bordereau ou centre manquant.");
        if (JetonIdentification(codePs) is not { } cle)
            return new Resultat<JournalPaiementCnas>(null, "Code PS absent ou non numérique.");

        try
        {
            var url = $"{_url}/journal_Paiement/{Uri.EscapeDataString(codePs)}/{Uri.EscapeDataString(numBord.Trim())}/{Uri.EscapeDataString(centrePs.Trim())}";
            using var requete = new HttpRequestMessage(HttpMethod.Get, url);
            requete.Headers.TryAddWithoutValidation("Authorization", $"{codePs}:{cle}");
            requete.Headers.TryAddWithoutValidation("Accept", "application/json");

            using var reponse = await Http.SendAsync(requete, jeton).ConfigureAwait(false);
            if (!reponse.IsSuccessStatusCode) return new Resultat<JournalPaiementCnas>(null, $"La CNAS a répondu {(int)reponse.StatusCode}.");
            // Malformed JSON throws and is caught below, giving "injoignable"; a literal null body
            // yields the "illisible" message instead.
            var journal = await reponse.Content.ReadFromJsonAsync<JournalPaiementCnas>(ProtocoleJson.Options, jeton).ConfigureAwait(false);
            return journal is null ? new Resultat<JournalPaiementCnas>(null, "Journal de paiement illisible.") : new Resultat<JournalPaiementCnas>(journal, null);
        }
        catch (OperationCanceledException) when (jeton.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            _journal.LogDebug(ex, "Journal CNAS en échec pour {Bordereau}.", numBord);
            return new Resultat<JournalPaiementCnas>(null, "Service CNAS injoignable.");
        }
    }

    /// <summary>
    /// Le jeton d'identification du jour côté CNAS. Les 8 premiers chiffres du Code PS
    /// font l'identifiant F1. Déterministe : ne dépend que du Code PS et de la date.
    /// </summary>
    public static int? JetonIdentification(string? codePs, DateOnly? jour = null)
    {
        if (string.IsNullOrWhiteSpace(codePs)) return null;
        var code = codePs.Trim();
        if (code.Length < 8) return null;
        var f1 = code[..8];
        if (!int.TryParse(f1, out var f1Value)) return null;

        // The local clock decides the day, so the token changes at local midnight.
        var d = jour ?? DateOnly.FromDateTime(DateTime.Now);
        var j = d.Day.ToString("00");
        var m = d.Month.ToString("00");
        var a = d.Year.ToString("0000");
        // Leading zeros vanish when parsing: for 15 March 2024, MMAAAAJJ "03202415" becomes
        // 3202415.
        if (!int.TryParse(j + m + a, out var jma)) return null;   // JJMMAAAA
        if (!int.TryParse(a + j + m, out var ajm)) return null;   // AAAAJJMM
        if (!int.TryParse(m + a + j, out var mja)) return null;   // MMAAAAJJ

        // Worked example, F1 = 12345678 on 15 March 2024: 15032024 has digit sum 17, so mod 3 is
        // 2. F2 = 12345678 − 3202415 = 9143263. All operands stay below 100,000,000, so neither
        // the subtraction nor Math.Abs overflows int.
        var f2 = (jma % 3) switch { 0 => f1Value - jma, 1 => ajm - f1Value, _ => f1Value - mja };
        return Math.Abs(f2);
    }

    /// <summary>Un seul HttpClient pour toute la durée de vie de l'agent.</summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>
    /// Résultat qui distingue « le service a répondu » de « le service est en panne ou
    /// injoignable », afin d'afficher un message utile au pharmacien.
    /// </summary>
    public sealed record Resultat<T>(T? Valeur, string? Erreur)
    {
        /// <summary>
        /// Success depends only on Erreur; every failure path in this class sets a message.
        /// </summary>
        public bool Ok => Erreur is null;
    }
}
