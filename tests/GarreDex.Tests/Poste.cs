using GarreDex.Agent;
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
}
