/*
 * STAND-IN for the GarreDex relay, for this machine only: not the real relay. It holds each office's
 * hub connection (Protocole.Routes.Hub?officine=ID), forwards a phone's pairing request and sealed
 * request to that office's agent and waits for its answer on the hub or by the deposit route,
 * answers en-ligne, logs each DemandePush the agent pushes, and serves an update manifest signed
 * with a key of its own, which the agent must refuse.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using GarreDex.Agent;
using GarreDex.Protocol;
using Microsoft.AspNetCore.SignalR;

namespace GarreDex.Relais;

/// <summary>Un refus de l'agent, rendu au téléphone tel quel.</summary>
public sealed record Refus(string Erreur);

/// <summary>Les postes joints, les réponses attendues, les dépôts et les push reçus.</summary>
public sealed class Relais(IHubContext<HubOfficine> hub, ILogger<Relais> journal)
{
    public static readonly TimeSpan Attente = TimeSpan.FromSeconds(30);
    public ConcurrentDictionary<string, string> Officines { get; } = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, TaskCompletionSource<object>> _attentes = new(StringComparer.Ordinal);
    public ConcurrentQueue<DemandePush> Pousses { get; } = new();
    public int Depots;

    /// <summary>Envoie au poste et attend sa réponse ; null si le poste est hors ligne ou muet.</summary>
    public async Task<object?> TransmettreAsync(string cle, string officineId, string methode, object demande)
    {
        if (!Officines.TryGetValue(officineId, out var connexion)) return null;
        var attente = new TaskCompletionSource<object>(TaskCreationOptions.RunContinuationsAsynchronously);
        _attentes[cle] = attente;
        try
        {
            await hub.Clients.Client(connexion).SendAsync(methode, demande);
            return await attente.Task.WaitAsync(Attente);
        }
        catch (TimeoutException) { return null; }
        finally { _attentes.TryRemove(cle, out _); }
    }

    public void Terminer(string cle, object reponse)
    {
        if (_attentes.TryGetValue(cle, out var attente)) attente.TrySetResult(reponse);
        else journal.LogWarning("Réponse sans demande en attente : {Cle}.", cle);
    }

    /// <summary>Un manifeste de mise à jour signé par une clé que l'agent ne connaît pas.</summary>
    public static EnveloppeMiseAJour ManifesteAutoSigne()
    {
        using var cle = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        const string version = "99.0.0";
        return FormatMiseAJour.Signer(new ManifesteMiseAJour(FormatMiseAJour.Produit, version,
            FormatMiseAJour.NomInstalleur(version), Convert.ToHexStringLower(SHA256.HashData([])), 1, DateTimeOffset.Now), cle);
    }
}

/// <summary>Le hub où chaque agent se joint comme son officine.</summary>
public sealed class HubOfficine(Relais relais, ILogger<HubOfficine> journal) : Hub
{
    public override Task OnConnectedAsync()
    {
        var officine = Context.GetHttpContext()?.Request.Query["officine"].ToString();
        if (string.IsNullOrEmpty(officine)) Context.Abort();
        else
        {
            relais.Officines[officine] = Context.ConnectionId;
            journal.LogInformation("Officine {Officine} en ligne.", officine);
        }
        return base.OnConnectedAsync();
    }

    public override Task OnDisconnectedAsync(Exception? exception)
    {
        foreach (var (officine, connexion) in relais.Officines)
            if (connexion == Context.ConnectionId) relais.Officines.TryRemove(officine, out _);
        return base.OnDisconnectedAsync(exception);
    }

    public void RepondreAppairage(string appareilId, ReponseAppairage reponse) => relais.Terminer("appairage:" + appareilId, reponse);

    public void Repondre(Enveloppe enveloppe) => relais.Terminer(enveloppe.CorrelationId, enveloppe);

    public void Refuser(string correlationId, string message) => relais.Terminer(correlationId, new Refus(message));

    public bool Pousser(DemandePush demande)
    {
        relais.Pousses.Enqueue(demande);
        journal.LogInformation("Push reçu : {Push}", JsonSerializer.Serialize(demande, ProtocoleJson.Options));
        return true;
    }
}
