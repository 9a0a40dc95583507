/*
 * STAND-IN for the CNAS web service, for this machine only: not the CNAS. It answers the two calls
 * ServiceCnas makes (etatBordPS, journal_Paiement) under ServiceCnas.UrlParDefaut's path, with the
 * Code PS in the path and the header `Authorization: <Code PS>:<token>` checked by the day's rule of
 * ServiceCnas.JetonIdentification. Its data, bordereaux.json, holds what the CNAS knows of the
 * CHIFA stand-in's bordereaux, dates in days from today: a wrong token gives 401, an unknown
 * bordereau 404.
 *   dotnet run --project stubs/cnas        serves http://127.0.0.1:5090
 */
using System.Globalization;
using System.Text.Json;
using GarreDex.Agent;
using GarreDex.Protocol;

namespace GarreDex.Cnas;

public sealed record BordereauCnas(int[] Jours, decimal? Montant, int? Paiement, Dictionary<string, decimal>? Payees);

public static class Program
{
    public const string UrlParDefaut = "http://127.0.0.1:5090";

    public static async Task Main(string[] args) =>
        await Construire(args.FirstOrDefault(a => a.StartsWith("--url=", StringComparison.Ordinal))?["--url=".Length..] ?? UrlParDefaut).RunAsync();

    public static WebApplication Construire(string url)
    {
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseUrls(url);
        builder.Logging.AddFilter("Microsoft", LogLevel.Warning);
        var app = builder.Build();
        var donnees = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, BordereauCnas>>>(
            File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "bordereaux.json")), ProtocoleJson.Options)!;
        var racine = new Uri(ServiceCnas.UrlParDefaut).AbsolutePath.TrimEnd('/');

        BordereauCnas? Trouver(HttpRequest requete, string codePs, string numBord, out IResult? refus)
        {
            refus = null;
            if (requete.Headers.Authorization.ToString() != $"{codePs}:{ServiceCnas.JetonIdentification(codePs)}")
                refus = Results.StatusCode(StatusCodes.Status401Unauthorized);
            else if (!donnees.TryGetValue(codePs, out var bordereaux) || !bordereaux.TryGetValue(numBord, out var bordereau))
                refus = Results.NotFound();
            else return bordereau;
            return null;
        }
        static string Jour(int jours) => DateTime.Today.AddDays(jours).ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);

        app.MapGet(racine + "/etatBordPS/{codePs}/{numBord}", (HttpRequest requete, string codePs, string numBord) =>
            Trouver(requete, codePs, numBord, out var refus) is not { } b ? refus!
            : Results.Text(string.Join(";", b.Jours.Select(Jour).Append(b.Montant?.ToString(CultureInfo.InvariantCulture) ?? ""))));

        app.MapGet(racine + "/journal_Paiement/{codePs}/{numBord}/{centre}", (HttpRequest requete, string codePs, string numBord, string centre) =>
            Trouver(requete, codePs, numBord, out var refus) is not { } b ? refus!
            : Results.Json(new JournalPaiementCnas(b.Paiement is not null,
                [.. (b.Payees ?? []).Select(p => new LigneJournalCnas(p.Key, p.Value))],
                b.Paiement is { } jours ? DateOnly.FromDateTime(DateTime.Today.AddDays(jours)) : null), ProtocoleJson.Options));
        return app;
    }
}
