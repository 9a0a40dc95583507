/*
 * Turns a list of alerts into one DemandePush for the paired office. The first MaximumParEnvoi
 * alerts become summaries and the rest are only counted, then the request is handed to the
 * injectable Transport delegate. With no alerts or no Transport, nothing is sent. Cancellation
 * reaches the caller, while any other exception is logged as a warning and reported by a false
 * return, as is a relay that did not take the request.
 */
using System.Net.Http.Json;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Logging;
using GarreDex.Protocol;

namespace GarreDex.Agent;

/// <summary>
/// Pousse les alertes au relais pour qu'il <b>notifie sans attendre l'interrogation</b> de l'app.
/// Au plus <see cref="MaximumParEnvoi"/> alertes partent par envoi ; les suivantes sont seulement
/// comptées et restent dans l'app. Un échec de transmission est journalisé et rendu faux, jamais propagé.
/// </summary>
public sealed class ExpediteurPush(ServiceAppairage appairage, ILogger<ExpediteurPush> journal)
{
    /// <summary>Le nombre maximal d'alertes confiées au relais en un envoi.</summary>
    public const int MaximumParEnvoi = 5;

    /// <summary>Le trajet vers le relais, injectable : rend vrai si le relais a pris la demande.</summary>
    public Func<DemandePush, CancellationToken, Task<bool>>? Transport { get; set; }

    /// <returns>Faux si le relais n'a pas pris la demande ; vrai sinon, y compris sans rien à envoyer ni lien au relais.</returns>
    public async Task<bool> PousserAsync(IReadOnlyList<Alerte> alertes, CancellationToken jeton)
    {
        if (alertes.Count is 0) return true;
        if (Transport is null)
        {
            journal.LogDebug("Aucun lien au relais : {Nombre} alerte(s) restent dans l'app.", alertes.Count);
            return true;
        }
        // With 8 alerts, 5 summaries are sent and the remainder field is 8 − 5 = 3; with 3 alerts,
        // the remainder is 0.
        var aPousser = alertes.Take(MaximumParEnvoi)
            .Select(a => new AlertePoussee(a.Cle, a.Type, a.Gravite, a.Titre))
            .ToList();
        var demande = new DemandePush(appairage.OfficineId, aPousser, alertes.Count - aPousser.Count);
        try
        {
            // A false return means the relay did not take the request; that case is not logged.
            if (!await Transport(demande, jeton).ConfigureAwait(false)) return false;
            journal.LogInformation("{Nombre} notification(s) confiée(s) au relais.", aPousser.Count);
            return true;
        }
        catch (Exception echec) when (echec is not OperationCanceledException)
        {
            journal.LogWarning("Notifications non transmises ({Message}).", echec.Message);
            return false;
        }
    }
}
