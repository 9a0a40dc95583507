/*
 * STAND-IN for the accounts portal, for this machine only: not the real portal. It serves the three
 * routes of RoutesAgentPortail for one account it holds (pharmacien@exemple.dz / portail-demo, whose
 * CHIFA password is chifa-demo, version 1): relier checks email and password and hands out a token,
 * delier forgets the token, chifa/secret seals the CHIFA password to the agent's fresh RSA key
 * (OAEP-SHA256) and signs EnveloppeSecretChifa.MessageSigne with the stub's own RSA key, kept in
 * the temp folder. It prints that key's public half: agent.json's ClePubliquePortail takes it.
 *   dotnet run --project stubs/portail     serves http://127.0.0.1:5070
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GarreDex.Agent;

namespace GarreDex.Portail;

public static class Program
{
    public const string UrlParDefaut = "http://127.0.0.1:5070";
    public const string Email = "pharmacien@exemple.dz";
    public const string MotDePasse = "portail-demo";
    public const string MotDePasseChifa = "chifa-demo";
    public const int VersionChifa = 1;

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>La clé de signature du portail, gardée d'un lancement à l'autre.</summary>
    public static RSA Cle { get; } = ChargerCle(Path.Combine(Path.GetTempPath(), "garredex-portail-cle.xml"));

    public static async Task Main(string[] args)
    {
        Console.WriteLine($"Clé publique du portail (ClePubliquePortail) : {Cle.ToXmlString(false)}");
        await Construire(args.FirstOrDefault(a => a.StartsWith("--url=", StringComparison.Ordinal))?["--url=".Length..] ?? UrlParDefaut).RunAsync();
    }

    public static WebApplication Construire(string url)
    {
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseUrls(url);
        builder.Logging.AddFilter("Microsoft", LogLevel.Warning);
        var app = builder.Build();
        var jetons = new ConcurrentDictionary<string, string>(StringComparer.Ordinal);
        bool Relie(HttpRequest requete, out string jeton) =>
            jetons.ContainsKey(jeton = requete.Headers.Authorization.ToString().Replace("Bearer ", "", StringComparison.Ordinal));

        app.MapPost(RoutesAgentPortail.Relier, (RelierAgent demande) =>
        {
            if (!string.Equals(demande.Email, Email, StringComparison.OrdinalIgnoreCase) || demande.MotDePasse != MotDePasse)
                return Results.Json(new ErreurPortail("identifiants_invalides", "Adresse ou mot de passe incorrect."), Json, statusCode: 401);
            var jeton = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(24));
            jetons[jeton] = demande.OfficineId;
            app.Logger.LogInformation("Poste {Poste} (officine {Officine}) relié.", demande.NomPoste, demande.OfficineId);
            return Results.Json(new AgentRelie(jeton, Email), Json);
        });

        app.MapPost(RoutesAgentPortail.Delier, (HttpRequest requete) =>
            Relie(requete, out var jeton) && jetons.TryRemove(jeton, out _) ? Results.NoContent() : Results.Unauthorized());

        app.MapPost(RoutesAgentPortail.Secret, (HttpRequest requete, DemandeSecretAgent demande) =>
        {
            if (!Relie(requete, out _))
                return Results.Json(new ErreurPortail(RoutesAgentPortail.RaisonAgentNonRelie, "Ce poste n'est relié à aucun compte."), Json, statusCode: 401);
            if (demande.VersionConnue == VersionChifa) return Results.NoContent();
            using var cleAgent = RSA.Create();
            cleAgent.ImportSubjectPublicKeyInfo(Convert.FromBase64String(demande.ClePublique), out _);
            var chiffre = Convert.ToBase64String(cleAgent.Encrypt(Encoding.UTF8.GetBytes(MotDePasseChifa), RSAEncryptionPadding.OaepSHA256));
            var signature = Cle.SignData(EnveloppeSecretChifa.MessageSigne(VersionChifa, cleAgent.ExportSubjectPublicKeyInfo(), chiffre),
                HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            return Results.Json(new ReponseSecretAgent(VersionChifa, chiffre, Convert.ToBase64String(signature)), Json);
        });
        return app;
    }

    private static RSA ChargerCle(string chemin)
    {
        var cle = RSA.Create(3072);
        if (File.Exists(chemin)) cle.FromXmlString(File.ReadAllText(chemin));
        else File.WriteAllText(chemin, cle.ToXmlString(true));
        return cle;
    }
}
