/*
 * End-to-end test that starts a real relay and an agent host on loopback. It then drives the phone
 * client through pairing, requests, alert pushes, an update check and revocation. The steps depend
 * on their order: each one relies on the paired device, phone file and pending alerts left by the
 * previous steps.
 */
using GarreDex.Agent;
using GarreDex.Protocol;
using GarreDex.Relais;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

namespace GarreDex.Tests;

public class RelaisTests
{
    [Fact]
    public async Task Telephone_s_appaire_interroge_par_le_relais_et_recoit_les_alertes()
    {
        // Port 0 lets the system pick a free port, so the real address is read from Urls after
        // StartAsync.
        await using var relais = GarreDex.Relais.Program.Construire("http://127.0.0.1:0");
        await relais.StartAsync();
        var url = relais.Urls.First();
        // The agent's pairing page is pinned to port 18099, which the HttpClient calls below rely
        // on.
        await using var agent = await Poste.HoteAsync(r => (r.RelaisUrl, r.PortAppairage) = (url, 18099));
        // Polls for up to about ten seconds (100 × 100 ms) until the agent reports it is online.
        // The loop does not assert, so a timeout only shows up in the later steps.
        for (var i = 0; i < 100 && !agent.Services.GetRequiredService<ClientRelais>().EnLigne; i++) await Task.Delay(100);

        // Fichier is static, so it is set before pairing and stays in effect for every later
        // Telephone call in this test.
        Telephone.Fichier = Path.Combine(CheminsAgent.Racine, "telephone.json");
        var sortie = new StringWriter();
        var session = agent.Services.GetRequiredService<ServiceAppairage>().OuvrirSession();
        // A return of 0 means success. The written output accumulates in sortie for later Contains
        // checks.
        Assert.Equal(0, await Telephone.ApparierAsync(url, session.Qr, "pharmacien@exemple.dz", sortie));
        var appareil = Assert.Single(agent.Services.GetRequiredService<CacheAgent>().Appareils());
        Assert.Equal("pharmacien@exemple.dz", appareil.Compte);
        using var http = new HttpClient();
        Assert.Contains("Téléphone de démonstration", await http.GetStringAsync("http://localhost:18099/"));

        Assert.Equal(0, await Telephone.DemanderAsync(url, "resume-jour", null, sortie));
        Assert.Contains("\"derniereFacture\": \"F10003\"", sortie.ToString());
        Assert.Equal(0, await Telephone.DemanderAsync(url, "rejets-bordereau", "B0005", sortie));
        // Only one deposit is counted on the relay after these two requests.
        Assert.Equal(1, relais.Services.GetRequiredService<Relais.Relais>().Depots);

        var veilleur = agent.Services.GetRequiredService<VeilleurAlertes>();
        // A first pass finds nothing, so the alert checked below is caused by the phone
        // registration.
        Assert.Empty(await veilleur.PasserAsync(default));
        Assert.Equal(0, await Telephone.DemanderAsync(url, "enregistrer-telephone", "900000000022|00|0661 22 33 44", sortie));
        var push = agent.Services.GetRequiredService<ExpediteurPush>();
        var transport = push.Transport;
        // The transport is swapped for one that throws: the alert is still returned, but nothing
        // reaches the relay.
        push.Transport = (_, _) => throw new HttpRequestException("réseau coupé");
        Assert.Contains(await veilleur.PasserAsync(default), a => a.Type == TypesAlerte.AnnuaireNonSauvegarde);
        Assert.Empty(relais.Services.GetRequiredService<Relais.Relais>().Pousses);
        push.Transport = transport;
        // After the transport is restored, the pass returns no new alert, yet the relay now holds
        // the earlier one.
        Assert.Empty(await veilleur.PasserAsync(default));
        Assert.Contains(relais.Services.GetRequiredService<Relais.Relais>().Pousses, p => p.Alertes.Any(a => a.Type == TypesAlerte.AnnuaireNonSauvegarde));

        var miseAJour = await new MiseAJourAgent(http, url, FormatMiseAJour.ClesDeConfiance, new Version(1, 0)).PreparerAsync(default);
        // The update is refused with this exact reason when the relay's manifest is not signed by
        // a trusted key.
        Assert.Equal("manifeste refusé : signature refusée", miseAJour.Constat);

        using var revoquer = await http.PostAsync("http://localhost:18099/revoquer",
            new FormUrlEncodedContent(new Dictionary<string, string> { ["appareil"] = appareil.AppareilId }));
        // After revocation through the pairing page's form, a request returns 1 and reports the
        // device as unpaired.
        Assert.Equal(1, await Telephone.DemanderAsync(url, "ping", null, sortie));
        Assert.Contains("Appareil non appairé", sortie.ToString());
        await agent.StopAsync();
    }
}
