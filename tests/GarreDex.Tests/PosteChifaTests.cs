/*
 * Exercises the agent's services over the demo CHIFA database through Poste.Services, without a
 * web host. It covers the --enregistrer-demo path of Program.Main, the blacklist mirror, the alert
 * watcher, and the handling of searches and phone-directory requests. Requests go through
 * TraiteurRequetes.TraiterAsync with version 1, which Demander wraps. All the tests use the shared
 * Poste.Dossier except the schema test, which makes its own folder.
 */
using System.Text.Json;
using GarreDex.Agent;
using GarreDex.Protocol;
using Microsoft.Extensions.DependencyInjection;

namespace GarreDex.Tests;

public class PosteChifaTests
{
    private static Task<Reponse> Demander(ServiceProvider services, string type, string? argument = null)
        => services.GetRequiredService<TraiteurRequetes>().TraiterAsync(new Requete(type, argument, 1), default);

    [Fact]
    public async Task Enregistrer_demo_ecrit_le_paquet_de_chaque_ecran()
    {
        await using var services = Poste.Services();
        var sortie = Path.Combine(Poste.Dossier, "demo.json");
        // Main must return 0, and the written "reponses" object must contain one key for each
        // listed screen, including the keys that carry arguments after |.
        Assert.Equal(0, await Program.Main([$"--dossier={Poste.Dossier}", $"--enregistrer-demo={sortie}"]));
        var reponses = JsonDocument.Parse(File.ReadAllText(sortie)).RootElement.GetProperty("reponses");
        foreach (var ecran in new[] { "etat-poste", "resume-jour", "resume-mois", "bordereaux", "creances", "activite",
                                      "journal-cm", "renouvellements", "prescripteurs", "alertes", "journal-factures",
                                      "facture|F10001", "avis-cm|F00007", "fiche-patient|900000000055|00",
                                      "fiche-medicament|04D001", "rejets-bordereau|B0001" })
            Assert.True(reponses.TryGetProperty(ecran, out _), ecran);
        // In the demo data, the first entry of aVenir for renewals has the name TOUATI.
        Assert.Equal("TOUATI", reponses.GetProperty("renouvellements").GetProperty("aVenir")[0].GetProperty("nom").GetString());
    }

    [Fact]
    public async Task Enregistrer_demo_s_arrete_sans_dossier_ou_sur_une_base_sans_schema()
    {
        // With the test folder cleared and no --dossier argument, Main must stop with code 1.
        CheminsAgent.DossierDeTest = null;
        Assert.Equal(1, await Program.Main(["--enregistrer-demo=demo.json"]));
        var dossier = Directory.CreateTempSubdirectory("garredex-schema-").FullName;
        // Building the services sets up the new folder, and its default settings must allow the
        // relay before ChifaBase is switched to "postgres", which must make Main return 2.
        await (Poste.Services(dossier)).DisposeAsync();
        var reglages = ReglagesAgent.Charger();
        Assert.True(reglages.RelaisAutorise);
        reglages.ChifaBase = "postgres";
        reglages.Enregistrer();
        Assert.Equal(2, await Program.Main([$"--dossier={dossier}", $"--enregistrer-demo={dossier}/demo.json"]));
    }

    [Fact]
    public async Task Liste_noire_repond_du_miroir_recopie_de_la_base()
    {
        await using var services = Poste.Services();
        // The mirror is filled first, because the blacklist answers come from it, and spaces
        // around the number must not prevent a match.
        await services.GetRequiredService<MiroirListeNoire>().RafraichirSiNecessaireAsync(default);
        var verdict = (await Demander(services, "liste-noire", " 2345678901 ")).Lire<VerdictListeNoire>()!;
        Assert.True(verdict.Bloquee);
        Assert.False((await Demander(services, "liste-noire", "9999999999")).Lire<VerdictListeNoire>()!.Bloquee);

        // Yields one number and then fails mid-copy: the IOException must reach the caller, and
        // 2345678901 must still be blocked afterwards, so a broken copy leaves the previous list
        // in place.
        static IEnumerable<string> CopieInterrompue() { yield return "1111111111"; throw new IOException("lien coupé"); }
        Assert.Throws<IOException>(() => services.GetRequiredService<CacheAgent>().RemplacerListeNoire(CopieInterrompue()));
        Assert.True((await Demander(services, "liste-noire", "2345678901")).Lire<VerdictListeNoire>()!.Bloquee);
    }

    [Fact]
    public async Task Veilleur_enregistre_les_alertes_de_la_base_une_seule_fois()
    {
        await using var services = Poste.Services();
        var veilleur = services.GetRequiredService<VeilleurAlertes>();
        // The first pass must record each listed alert type in the cache within the last day, and
        // a second pass must return nothing, since each alert is recorded only once.
        await veilleur.PasserAsync(default);
        var types = services.GetRequiredService<CacheAgent>().AlertesRecentes(TimeSpan.FromDays(1)).Select(a => a.Type).ToHashSet();
        foreach (var type in new[] { TypesAlerte.DroitsExpirent, TypesAlerte.AvisControleMedical, TypesAlerte.CreanceAgee,
                                      TypesAlerte.RuptureNonTransmise, TypesAlerte.BaseOuverte, TypesAlerte.ChifaPerime })
            Assert.Contains(type, types);
        Assert.Empty(await veilleur.PasserAsync(default));
    }

    [Fact]
    public async Task Recherches_et_telephone_repondent_de_la_base_et_de_l_annuaire()
    {
        await using var services = Poste.Services();
        Assert.True((await Demander(services, "ping")).Ok);
        Assert.Contains("Samia", JsonSerializer.Serialize((await Demander(services, "chercher-beneficiaire", "BENALI")).Donnees));
        Assert.Contains("01A003", JsonSerializer.Serialize((await Demander(services, "chercher-medicament", "doliprane")).Donnees));
        Assert.Contains((await services.GetRequiredService<LecteurChifa>().FicheMedicamentAsync("01A003", default))!.Homonymes, m => m.NumEnr == "01A001");
        // A number given with spaces is stored as digits only, 0555123456, and fiche-patient needs
        // both parts of the identifier, so "900000000044" alone fails.
        Assert.True((await Demander(services, "enregistrer-telephone", "900000000044|00|0555 12 34 56")).Ok);
        Assert.Equal("0555123456", (await Demander(services, "fiche-patient", "900000000044|00")).Lire<FichePatient>()!.Telephone);
        Assert.False((await Demander(services, "fiche-patient", "900000000044")).Ok);
        Assert.False((await Demander(services, "inconnue")).Ok);
    }
}
