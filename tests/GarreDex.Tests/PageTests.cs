/*
 * Starts a full agent host on port 18094 through Poste.HoteAsync and drives its local page over
 * HTTP. It checks that the home page shows the current pairing code, that /qr.png serves PNG bytes
 * and that the log file records startup. It then checks that every listed POST route answers 403
 * to a foreign Origin header, that /nouveau replaces the session code, and that /motdepasse sets
 * and then clears ConnexionChifa.MotDePasseRefuse.
 */
using GarreDex.Agent;
using Microsoft.Extensions.DependencyInjection;

namespace GarreDex.Tests;

public class PageTests
{
    [Fact]
    public async Task Page_montre_la_session_et_son_QR_et_refuse_une_origine_etrangere()
    {
        await using var agent = await Poste.HoteAsync(r => r.PortAppairage = 18094);
        // Redirects are turned off so that the 302 returned by /nouveau is seen as such rather
        // than followed.
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = new Uri("http://localhost:18094") };
        var appairage = agent.Services.GetRequiredService<ServiceAppairage>();
        // When no session is current, one is opened, so a code exists before the page is fetched;
        // this also makes the ! on the later SessionEnCours calls hold.
        Assert.Contains(appairage.SessionEnCours()?.Code ?? appairage.OuvrirSession().Code, await http.GetStringAsync("/"));
        var qr = await http.GetByteArrayAsync("/qr.png");
        // A PNG file starts with a non-ASCII byte followed by the letters P, N, G, so the slice
        // 1..4 compares bytes 1 to 3 only.
        Assert.Equal("PNG"u8.ToArray(), qr[1..4]);
        Assert.Contains("Application started", File.ReadAllText(CheminsAgent.Journal));

        // Each request carries an empty form and another site's Origin, so the 403 can come only
        // from the origin check.
        foreach (var route in new[] { "/nouveau", "/motdepasse", "/revoquer", "/compte/relier", "/compte/delier", "/annuaire/sauver", "/annuaire/restaurer" })
        {
            using var etrangere = new HttpRequestMessage(HttpMethod.Post, route) { Content = new FormUrlEncodedContent([]) };
            etrangere.Headers.Add("Origin", "https://ailleurs.example");
            Assert.Equal(403, (int)(await http.SendAsync(etrangere)).StatusCode);
        }
        var avant = appairage.SessionEnCours()!.Code;
        Assert.Equal(302, (int)(await http.PostAsync("/nouveau", new FormUrlEncodedContent([]))).StatusCode);
        Assert.NotEqual(avant, appairage.SessionEnCours()!.Code);

        var connexion = agent.Services.GetRequiredService<ConnexionChifa>();
        await http.PostAsync("/motdepasse", new FormUrlEncodedContent([KeyValuePair.Create("motdepasse", "mauvais")]));
        Assert.True(connexion.MotDePasseRefuse);
        // "chifa-demo" is the password that Poste.Services sets, so sending it must clear the
        // refusal that the wrong password raised.
        await http.PostAsync("/motdepasse", new FormUrlEncodedContent([KeyValuePair.Create("motdepasse", "chifa-demo")]));
        Assert.False(connexion.MotDePasseRefuse);
        await agent.StopAsync();
    }
}
