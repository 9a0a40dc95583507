/*
 * Runs agents against the Portail and Cnas programs started in process, and checks three flows.
 * The first links a portal account and receives its CHIFA password, the second saves and restores
 * the phone directory with a passphrase, and the third reads bordereau state and rejections from
 * the CNAS. Each test takes its own agent port and a fresh folder from Poste.HoteAsync, and stops
 * the agent at the end.
 */
using GarreDex.Agent;
using GarreDex.Protocol;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

namespace GarreDex.Tests;

public class PortailCnasTests
{
    private static readonly HttpClient Http = new();
    /// <summary>
    /// SansRedirection keeps redirect responses so that PosterAsync can read their Location, while
    /// Http follows redirects to fetch the resulting page or file.
    /// </summary>
    private static readonly HttpClient SansRedirection = new(new HttpClientHandler { AllowAutoRedirect = false });

    /// <summary>
    /// Returns the redirect target, for example "/?m=compte", and falls back to the status code as
    /// text, for example "200", when there is no Location header.
    /// </summary>
    private static async Task<string> PosterAsync(string url, HttpContent contenu)
    {
        using var reponse = await SansRedirection.PostAsync(url, contenu);
        return reponse.Headers.Location?.ToString() ?? ((int)reponse.StatusCode).ToString();
    }

    private static FormUrlEncodedContent Formulaire(params (string, string)[] champs)
        => new(champs.Select(c => KeyValuePair.Create(c.Item1, c.Item2)));

    [Fact]
    public async Task Relier_le_compte_rapporte_le_mot_de_passe_CHIFA_du_portail()
    {
        // Port 0 lets the system pick a free port, and the real address is read back from Urls
        // after StartAsync.
        await using var portail = Portail.Program.Construire("http://127.0.0.1:0");
        await portail.StartAsync();
        var url = portail.Urls.First();
        // The agent is given the portal's URL and only the public half of its key (false), and
        // motDePasse false skips the demo CHIFA password, so the password can come only from the
        // portal.
        await using var agent = await Poste.HoteAsync(r => (r.UrlPortail, r.ClePubliquePortail, r.PortAppairage)
            = (url, Portail.Program.Cle.ToXmlString(false), 18097), motDePasse: false);
        var page = "http://localhost:18097";

        await PosterAsync(page + "/compte/relier", Formulaire(("email", Portail.Program.Email), ("motdepasse", "faux")));
        // A wrong password leaves no link, and the message page reached through ?m=compte must
        // show the error.
        Assert.Contains("Adresse ou mot de passe incorrect", await Http.GetStringAsync(page + "/?m=compte"));
        Assert.Equal("/?m=compte", await PosterAsync(page + "/compte/relier",
            Formulaire(("email", Portail.Program.Email), ("motdepasse", Portail.Program.MotDePasse))));
        // Opens a CHIFA connection with the password the link delivered and disposes it at once;
        // nothing is asserted, so any exception fails the test.
        await using (var connexion = await agent.Services.GetRequiredService<ConnexionChifa>().OuvrirAsync(default)) { }
        Assert.Contains(Portail.Program.Email, await Http.GetStringAsync(page + "/"));

        await PosterAsync(page + "/compte/delier", Formulaire());
        var secret = agent.Services.GetRequiredService<SecretChifaPortail>();
        Assert.Null(secret.CompteRelie);

        // Stores another account's password in the secret file, and relinking must replace it with
        // the portal's MotDePasseChifa instead of keeping the stale one.
        MagasinSecret.EcrireTexte(CheminsAgent.SecretChifaPortail, "{\"version\":1,\"motDePasse\":\"celui-d-un-autre-compte\"}");
        await PosterAsync(page + "/compte/relier", Formulaire(("email", Portail.Program.Email), ("motdepasse", Portail.Program.MotDePasse)));
        Assert.Equal(Portail.Program.MotDePasseChifa, secret.MotDePasse());
        await agent.StopAsync();
    }

    [Fact]
    public async Task Annuaire_se_sauve_et_se_restaure_par_la_page_avec_sa_phrase()
    {
        await using var agent = await Poste.HoteAsync(r => r.PortAppairage = 18096);
        var page = "http://localhost:18096";
        agent.Services.GetRequiredService<AnnuaireTelephones>().Ecrire("900000000011", "00", "0555 12 34 56");
        // The one-word phrase is refused with a redirect, before any backup is produced.
        Assert.Equal("/?m=phrase-courte", await PosterAsync(page + "/annuaire/sauver", Formulaire(("phrase", "courte"))));
        // A long enough phrase succeeds, and because Http follows redirects the body read here is
        // the backup bytes.
        using var sauvegarde = await Http.PostAsync(page + "/annuaire/sauver", Formulaire(("phrase", "une phrase assez longue")));
        var octets = await sauvegarde.Content.ReadAsByteArrayAsync();

        // Builds the upload: the phrase field, plus the saved bytes sent as file field "fichier"
        // named annuaire.scoann.
        MultipartFormDataContent Restaurer(string phrase) => new()
        {
            { new StringContent(phrase), "phrase" }, { new ByteArrayContent(octets), "fichier", "annuaire.scoann" },
        };
        Assert.Equal("/?m=illisible", await PosterAsync(page + "/annuaire/restaurer", Restaurer("une autre phrase longue")));
        // Erases the saved number, so that the restore with the right phrase has one entry to
        // bring back.
        agent.Services.GetRequiredService<AnnuaireTelephones>().Ecrire("900000000011", "00", null);
        Assert.Equal("/?m=restaure-1-sur-1", await PosterAsync(page + "/annuaire/restaurer", Restaurer("une phrase assez longue")));
        await agent.StopAsync();
    }

    [Fact]
    public async Task Creances_et_rejets_portent_l_etat_et_le_journal_de_la_CNAS()
    {
        await using var cnas = Cnas.Program.Construire("http://127.0.0.1:0");
        await cnas.StartAsync();
        var racine = cnas.Urls.First() + new Uri(ServiceCnas.UrlParDefaut).AbsolutePath;
        await using var agent = await Poste.HoteAsync(r => (r.UrlCnas, r.PortAppairage) = (racine, 18095));
        var traiteur = agent.Services.GetRequiredService<TraiteurRequetes>();

        // Note is given as the assertion message, so a failure shows why the journal counts as
        // unpublished.
        var rejets = (await traiteur.TraiterAsync(new Requete("rejets-bordereau", "B0001", 1), default)).Lire<RejetsBordereau>()!;
        Assert.True(rejets.JournalPublie, rejets.Note);
        Assert.Equal(["F00055"], rejets.FacturesNonPayees);
        // Refreshing runs before the creances request, so the summary read next reflects the CNAS
        // state, which must give B0001 as paid for 9950.
        Assert.Equal(1, await agent.Services.GetRequiredService<ServiceCreances>().RafraichirAsync(default));
        var creances = (await traiteur.TraiterAsync(new Requete("creances", null, 1), default)).Lire<CreancesResume>()!;
        var b0001 = Assert.Single(creances.Bordereaux, b => b.NumBord == "B0001");
        Assert.Equal(("Paye", 9950m), (b0001.Verdict, b0001.MontantPaye));
        // An unknown bordereau gets a 404 from the stub, which comes back as Erreur text rather
        // than as an exception.
        var inconnu = await agent.Services.GetRequiredService<ServiceCnas>().EtatBordereauAsync("0999999999", "B0005", default);
        Assert.Equal("La CNAS a répondu 404.", inconnu.Erreur);
        await agent.StopAsync();
    }
}
