/*
 * The agent's link to the relay: a SignalR connection to RelaisUrl + Protocole.Routes.Hub as this
 * office, kept open with automatic reconnection. The relay hands it pairing requests ("Appairage")
 * and sealed requests ("Requete"); the agent answers on the hub ("RepondreAppairage", "Repondre",
 * "Refuser"), or posts a reply heavier than Protocole.SeuilDepotOctets to Routes.Depot. New alerts
 * leave through "Pousser", set as ExpediteurPush.Transport.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.SignalR.Client;
using GarreDex.Protocol;

namespace GarreDex.Agent;

/// <summary>
/// Le lien de l'agent au relais.
/// </summary>
public sealed class ClientRelais(
    ReglagesAgent reglages,
    ServiceAppairage appairage,
    CacheAgent cache,
    TraiteurRequetes traiteur,
    LecteurChifa lecteur,
    ExpediteurPush push,
    ILogger<ClientRelais> journal) : BackgroundService
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };
    private HubConnection? _hub;

    /// <summary>Vrai quand le hub du relais est joint.</summary>
    public bool EnLigne => _hub?.State == HubConnectionState.Connected;

    protected override async Task ExecuteAsync(CancellationToken jeton)
    {
        if (!reglages.RelaisAutorise)
        {
            journal.LogWarning("Relais refusé : {Relais}.", reglages.RelaisRefuse ?? reglages.RelaisUrl);
            return;
        }
        var hub = new HubConnectionBuilder()
            .WithUrl($"{reglages.RelaisUrl.TrimEnd('/')}{Protocole.Routes.Hub}?officine={Uri.EscapeDataString(appairage.OfficineId)}")
            .WithAutomaticReconnect()
            .Build();
        hub.On<DemandeAppairage>("Appairage", demande => ApparierAsync(hub, demande));
        hub.On<Enveloppe>("Requete", enveloppe => RepondreAsync(hub, enveloppe, jeton));
        push.Transport = (demande, j) => hub.InvokeAsync<bool>("Pousser", demande, j);
        _hub = hub;
        // The first connection is retried until it succeeds; after that WithAutomaticReconnect
        // takes over, and a connection it gives up on is started again here.
        while (!jeton.IsCancellationRequested)
        {
            if (hub.State == HubConnectionState.Disconnected)
            {
                try
                {
                    await hub.StartAsync(jeton).ConfigureAwait(false);
                    journal.LogInformation("Relié au relais {Relais}.", reglages.RelaisUrl);
                }
                catch (Exception echec) when (echec is not OperationCanceledException)
                {
                    journal.LogWarning("Relais injoignable ({Message}).", echec.Message);
                }
            }
            try { await Task.Delay(TimeSpan.FromSeconds(15), jeton).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
        await hub.DisposeAsync().ConfigureAwait(false);
    }

    private async Task ApparierAsync(HubConnection hub, DemandeAppairage demande)
    {
        var cle = appairage.VerifierPreuve(demande);
        ReponseAppairage reponse;
        if (cle is null)
        {
            journal.LogWarning("Appairage refusé pour {Appareil}.", demande.AppareilId);
            reponse = new ReponseAppairage(false, "Code d'appairage expiré ou invalide. Ouvrez une nouvelle session sur le poste.");
        }
        else
        {
            // The account label, when the phone sent it, travels sealed under its own correlation.
            string? compte = null;
            if (demande.CompteScelle is { } scelle && scelle.CorrelationId == DemandeAppairage.CorrelationCompte(demande.AppareilId)
                && CoffreEnveloppe.Ouvrir(cle, scelle) is { Length: <= DemandeAppairage.CompteMax } clair)
                compte = System.Text.Encoding.UTF8.GetString(clair);
            cache.EnregistrerAppareil(new AppareilAppaire(demande.AppareilId, demande.NomAppareil, cle, DateTimeOffset.Now, null, compte));
            var poste = await lecteur.EtatPosteAsync(DateOnly.FromDateTime(DateTime.Now), CancellationToken.None).ConfigureAwait(false);
            journal.LogInformation("Appareil {Appareil} appairé.", demande.AppareilId);
            reponse = new ReponseAppairage(true, null, poste.NomPharmacie);
        }
        await hub.InvokeAsync("RepondreAppairage", demande.AppareilId, reponse).ConfigureAwait(false);
    }

    private async Task RepondreAsync(HubConnection hub, Enveloppe enveloppe, CancellationToken jeton)
    {
        var appareil = cache.TrouverAppareil(enveloppe.AppareilId);
        byte[]? clair = appareil is null || enveloppe.OfficineId != appairage.OfficineId || enveloppe.Sens != Enveloppe.SensRequete
            ? null : CoffreEnveloppe.Ouvrir(appareil.CleSession, enveloppe);
        Requete? requete = null;
        try { if (clair is not null) requete = JsonSerializer.Deserialize<Requete>(clair, ProtocoleJson.Options); }
        catch (JsonException) { }
        if (appareil is null || requete is null)
        {
            // An unknown or revoked device, or an envelope that does not open, gets no sealed reply.
            journal.LogWarning("Requête refusée de l'appareil {Appareil}.", enveloppe.AppareilId);
            await hub.InvokeAsync("Refuser", enveloppe.CorrelationId, "Appareil non appairé à ce poste.", jeton).ConfigureAwait(false);
            return;
        }
        cache.MarquerContact(appareil.AppareilId);
        var reponse = await traiteur.TraiterAsync(requete, jeton).ConfigureAwait(false);
        var scellee = CoffreEnveloppe.Sceller(appareil.CleSession, appairage.OfficineId, appareil.AppareilId,
            enveloppe.CorrelationId, Enveloppe.SensReponse, JsonSerializer.SerializeToUtf8Bytes(reponse, ProtocoleJson.Options));
        if (scellee.Chiffre.Length > Protocole.SeuilDepotOctets)
        {
            var url = reglages.RelaisUrl.TrimEnd('/') + Protocole.Routes.Depot(enveloppe.CorrelationId);
            using var depot = await Http.PostAsJsonAsync(url, scellee, ProtocoleJson.Options, jeton).ConfigureAwait(false);
            depot.EnsureSuccessStatusCode();
        }
        else
        {
            await hub.InvokeAsync("Repondre", scellee, jeton).ConfigureAwait(false);
        }
    }
}
