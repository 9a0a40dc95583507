using GarreDex.Agent;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GarreDex.Tests;

/// <summary>
/// Le poste des tests : un dossier d'agent à soi, la base CHIFA de démonstration que
/// stubs/chifa/charger.sh a chargée, et les services tels que Program les monte.
/// </summary>
internal static class Poste
{
    public static readonly string Dossier = Directory.CreateTempSubdirectory("garredex-").FullName;

    public static ServiceProvider Services(string? dossier = null)
    {
        CheminsAgent.DossierDeTest = dossier ?? Dossier;
        var services = new ServiceCollection();
        services.AddLogging();
        Program.AjouterServices(services, ReglagesAgent.Charger());
        var fournisseur = services.BuildServiceProvider();
        fournisseur.GetRequiredService<ConnexionChifa>().DefinirMotDePasse("chifa-demo");
        return fournisseur;
    }

    /// <summary>L'agent tel que Program le lance, sur un dossier neuf réglé par <paramref name="regler"/>.</summary>
    public static async Task<WebApplication> HoteAsync(Action<ReglagesAgent> regler, bool motDePasse = true)
    {
        var dossier = Directory.CreateTempSubdirectory("garredex-hote-").FullName;
        if (motDePasse) await Services(dossier).DisposeAsync();
        CheminsAgent.DossierDeTest = dossier;
        var reglages = ReglagesAgent.Charger();
        regler(reglages);
        reglages.Enregistrer();
        var agent = Program.Construire([]);
        await agent.StartAsync();
        return agent;
    }
}
