/*
 * STAND-IN for the GarreDex relay and for the phone app, for this machine only.
 *   dotnet run --project stubs/relais                      the relay on http://127.0.0.1:5080
 *   dotnet run --project stubs/relais -- pair QR-PAYLOAD   the phone pairs (Telephone.cs)
 *   dotnet run --project stubs/relais -- ask TYPE [ARG]    the phone asks a sealed request
 * --relais=URL changes the relay's address for both.
 */
using System.Text.Json;
using GarreDex.Protocol;
using Microsoft.AspNetCore.SignalR;

namespace GarreDex.Relais;

public static class Program
{
    public const string UrlParDefaut = "http://127.0.0.1:5080";

    public static async Task<int> Main(string[] args)
    {
        var url = args.FirstOrDefault(a => a.StartsWith("--relais=", StringComparison.Ordinal))?["--relais=".Length..] ?? UrlParDefaut;
        var mots = args.Where(a => !a.StartsWith("--", StringComparison.Ordinal)).ToArray();
        switch (mots)
        {
            case []:
                await Construire(url).RunAsync();
                return 0;
            case ["pair", var charge, ..]:
                return await Telephone.ApparierAsync(url, charge, mots.Length > 2 ? mots[2] : null, Console.Out);
            case ["ask", var type, ..]:
                return await Telephone.DemanderAsync(url, type, mots.Length > 2 ? mots[2] : null, Console.Out);
            default:
                await Console.Error.WriteLineAsync("Usage : [--relais=URL] | pair QR-PAYLOAD [COMPTE] | ask TYPE [ARGUMENT]");
                return 64;
        }
    }

    public static WebApplication Construire(string url)
    {
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseUrls(url);
        builder.Logging.AddFilter("Microsoft", LogLevel.Warning);
        builder.Services.AddSignalR(o => o.MaximumReceiveMessageSize = 2 * Protocole.SeuilDepotOctets);
        builder.Services.AddSingleton<Relais>();
        var app = builder.Build();
        app.MapHub<HubOfficine>(Protocole.Routes.Hub);

        app.MapPost(Protocole.Routes.Appairage, async (HttpRequest requete, Relais relais) =>
            await Lire<DemandeAppairage>(requete) is not { } demande ? Results.BadRequest()
            : Rendre(await relais.TransmettreAsync("appairage:" + demande.AppareilId, demande.OfficineId, "Appairage", demande)));

        app.MapPost(Protocole.Routes.Requete, async (HttpRequest requete, Relais relais) =>
            await Lire<Enveloppe>(requete) is not { } enveloppe ? Results.BadRequest()
            : Rendre(await relais.TransmettreAsync(enveloppe.CorrelationId, enveloppe.OfficineId, "Requete", enveloppe)));

        app.MapPost(Protocole.Routes.Depot("{id}"), async (string id, HttpRequest requete, Relais relais, ILogger<Relais> journal) =>
        {
            if (await Lire<Enveloppe>(requete) is not { } enveloppe || enveloppe.CorrelationId != id) return Results.BadRequest();
            Interlocked.Increment(ref relais.Depots);
            journal.LogInformation("Dépôt de {Octets} octets pour {Id}.", enveloppe.Chiffre.Length, id);
            relais.Terminer(id, enveloppe);
            return Results.Ok();
        });

        app.MapGet(string.Format(Protocole.Routes.EnLigne, "{id}"), (string id, Relais relais) =>
            Results.Json(new { enLigne = relais.Officines.ContainsKey(id) }, ProtocoleJson.Options));

        app.MapGet("/agent/mise-a-jour.json", () => Results.Json(Relais.ManifesteAutoSigne(), ProtocoleJson.Options));
        return app;
    }

    private static async Task<T?> Lire<T>(HttpRequest requete)
    {
        try { return await JsonSerializer.DeserializeAsync<T>(requete.Body, ProtocoleJson.Options); }
        catch (JsonException) { return default; }
    }

    private static IResult Rendre(object? reponse) => reponse switch
    {
        null => Results.Json(new Refus("Le poste de l'officine est hors ligne."), ProtocoleJson.Options, statusCode: 503),
        Refus refus => Results.Json(refus, ProtocoleJson.Options, statusCode: 403),
        _ => Results.Json(reponse, ProtocoleJson.Options),
    };
}
