/*
 * The agent's start. --dossier=DIR points every path at DIR; --enregistrer-demo=FILE records the
 * demonstration packet and exits with its code. Otherwise the host runs (as a Windows service
 * where one runs): file log, the services, the four background services and the relay link, and
 * the pairing page on the loopback at ReglagesAgent.PortAppairage.
 */
namespace GarreDex.Agent;

public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        string? demo = null;
        foreach (var argument in args)
        {
            if (argument.StartsWith("--dossier=", StringComparison.Ordinal))
                CheminsAgent.DossierDeTest = Path.GetFullPath(argument["--dossier=".Length..]);
            else if (argument.StartsWith(EnregistreurDemonstration.Option, StringComparison.Ordinal))
                demo = argument[EnregistreurDemonstration.Option.Length..];
        }
        if (demo is not null)
            return await EnregistreurDemonstration.ExecuterAsync(demo);
        await Construire(args).RunAsync();
        return 0;
    }

    public static WebApplication Construire(string[] args)
    {
        var reglages = ReglagesAgent.Charger();
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory,
        });
        builder.Host.UseWindowsService(o => o.ServiceName = "GarreDex");
        builder.Logging.ClearProviders();
        builder.Logging.AddProvider(new JournalFichierProvider(CheminsAgent.Journal));
        builder.WebHost.ConfigureKestrel(k => k.ListenLocalhost(reglages.PortAppairage));
        var services = builder.Services;
        AjouterServices(services, reglages);
        services.AddSingleton<ClientRelais>();
        services.AddHostedService(s => s.GetRequiredService<ClientRelais>());
        services.AddHostedService(s => s.GetRequiredService<VeilleurAlertes>());
        services.AddHostedService<VeilleurPoste>();
        services.AddHostedService<VeilleurSecretChifa>();
        services.AddHostedService<VeilleurMiseAJour>();
        var app = builder.Build();
        PageAppairage.Brancher(app);
        return app;
    }

    /// <summary>Les services de l'agent, communs à l'hôte et à l'enregistrement de démonstration.</summary>
    public static void AjouterServices(IServiceCollection services, ReglagesAgent reglages)
    {
        services.AddSingleton(reglages);
        services.AddSingleton<CacheAgent>();
        services.AddSingleton<AnnuaireTelephones>();
        services.AddSingleton<ConnexionChifa>();
        // IConnexionsChifa resolves to the same ConnexionChifa singleton, not to a second
        // instance, so both registrations share one connection source.
        services.AddSingleton<IConnexionsChifa>(s => s.GetRequiredService<ConnexionChifa>());
        services.AddSingleton<LecteurChifa>();
        services.AddSingleton(s =>
        {
            var portail = ActivatorUtilities.CreateInstance<SecretChifaPortail>(s);
            if (reglages.UrlPortail is { Length: > 0 } url) portail.UrlPortail = url;
            if (reglages.ClePubliquePortail is { Length: > 0 } cle) portail.ClePubliquePortail = cle;
            return portail;
        });
        services.AddSingleton<DecouverteChifa>();
        services.AddSingleton<MiroirListeNoire>();
        services.AddSingleton<ServiceCnas>();
        services.AddSingleton<ServiceCreances>();
        services.AddSingleton<ServiceAppairage>();
        services.AddSingleton<TraiteurRequetes>();
        services.AddSingleton<ExpediteurPush>();
        services.AddSingleton<VeilleurAlertes>();
    }
}
