/*
 * Serves the local page and its form endpoints. The GET on / shows the pairing session, the paired
 * devices, the linked account and the backup state. The POST routes link or unlink an account,
 * seal or restore the backup, open a new pairing session, set the database password and revoke a
 * device. Each POST first checks the Origin header with VientDeCettePage and answers 403 on
 * failure; most then redirect to / with an m code that the GET turns back into a message. The page
 * and /qr.png both take the session in progress and open one only when none exists.
 */
using System.Runtime.Versioning;
using Microsoft.AspNetCore.Mvc;
using QRCoder;
using GarreDex.Protocol.Apparier;

namespace GarreDex.Agent;

/// <summary>
/// La page d'appairage, servie en local : le QR et le code d'appairage, les
/// appareils appairés, le compte relié et la sauvegarde de l'annuaire des
/// numéros.
/// </summary>
[SupportedOSPlatform("windows")]
public static class PageAppairage
{
    /// <summary>
    /// Branche les routes de la page d'appairage sur l'application.
    /// </summary>
    public static void Brancher(WebApplication app)
    {
        // The m query parameter carries the code set by the POST redirects. Only m=compte shows
        // the portal's last message; every other code goes through MessageAnnuaire, which returns
        // null for codes it does not know.
        app.MapGet("/", (
            ServiceAppairage appairage, ConnexionChifa connexion, CacheAgent cache,
            ClientRelais relais, AnnuaireTelephones annuaire, SecretChifaPortail portail,
            [FromQuery] string? m) =>
        {
            var session = appairage.SessionEnCours() ?? appairage.OuvrirSession();

            // Une session en cours est reprise ; on n'en ouvre une nouvelle que
            // s'il n'y en a pas.
            var contenu = PageAppairageRendu.Rendre(
                session.Code, session.Expire, appairage.OfficineId,
                baseAccessible: !connexion.MotDePasseRefuse,
                relaisEnLigne: relais.EnLigne,
                appareils: cache.Appareils().Select(a => new AppareilAffiche(
                    a.AppareilId, a.Nom, a.AppaireLe, a.DernierContact, a.Compte)).ToList(),
                numerosConnus: annuaire.Compte(),
                messageAnnuaire: MessageAnnuaire(m),
                derniereSauvegarde: annuaire.DerniereSauvegarde(),
                compte: new CompteAffiche(portail.CompteRelie, portail.VersionConnue, m == "compte" ? portail.DernierMessage : null));

            return Results.Content(contenu, "text/html; charset=utf-8");
        });

        // Relier ou délier un compte n'est accepté que depuis cette page, sans
        // quoi n'importe quelle page ouverte par la pharmacienne dans son
        // navigateur pourrait relier l'officine à un compte qu'elle ne gère pas,
        // ou l'en délier sans qu'elle le sache.
        app.MapPost("/compte/relier", async (
            HttpRequest requete, ServiceAppairage appairage, SecretChifaPortail portail,
            ConnexionChifa connexion, CancellationToken jeton) =>
        {
            // The Origin check comes before the form is read, so a request from a foreign page is
            // refused without its body being read or acted on.
            if (!VientDeCettePage(requete))
            {
                return Results.StatusCode(StatusCodes.Status403Forbidden);
            }

            var formulaire = await requete.ReadFormAsync(jeton);
            // An absent form field turns into an empty string through StringValues.ToString, so
            // RelierAsync always gets non-null arguments.
            var issue = await portail.RelierAsync(
                formulaire["email"].ToString(), formulaire["motdepasse"].ToString(), appairage.OfficineId, jeton);

            // Un secret tout juste reçu rend peut-être possible une connexion
            // restée refusée depuis le lancement.
            if (issue.Ok)
            {
                await SonderAsync(connexion, jeton);
            }
            // The redirect happens whatever the outcome; the result reaches the user only through
            // portail.DernierMessage, which the page shows because of m=compte. This is a 302 that
            // the browser follows with a GET, so a reload does not resend the credentials.
            return Results.Redirect("/?m=compte", permanent: false, preserveMethod: false);
        });

        app.MapPost("/compte/delier", async (
            HttpRequest requete, SecretChifaPortail portail, CancellationToken jeton) =>
        {
            if (!VientDeCettePage(requete))
            {
                return Results.StatusCode(StatusCodes.Status403Forbidden);
            }

            // The result of DelierAsync is not inspected here; as for linking, the page shows it
            // through the portal's last message.
            await portail.DelierAsync(jeton);
            return Results.Redirect("/?m=compte", permanent: false, preserveMethod: false);
        });

        // La sauvegarde se télécharge, scellée par une phrase de passe ; la
        // restauration fusionne un fichier exporté avec l'annuaire du poste.
        app.MapPost("/annuaire/sauver", async (HttpRequest requete, AnnuaireTelephones annuaire) =>
        {
            if (!VientDeCettePage(requete))
            {
                return Results.StatusCode(StatusCodes.Status403Forbidden);
            }

            var formulaire = await requete.ReadFormAsync();
            try
            {
                // Sceller gets every entry of the directory together with the passphrase. An
                // ArgumentException from it goes to the catch below, before the backup time is
                // marked.
                var octets = SauvegardeAnnuaire.Sceller(annuaire.Tout(), formulaire["phrase"].ToString());

                // L'heure n'est notée que si le fichier a pu être scellé.
                annuaire.MarquerSauvegarde(DateTimeOffset.Now);

                // The download name comes from the current time, and the sealed bytes are returned
                // directly rather than stored on the workstation.
                return Results.File(octets, "application/octet-stream", SauvegardeAnnuaire.NomFichier(DateTimeOffset.Now));
            }
            catch (ArgumentException)
            {
                // Any ArgumentException from sealing is reported as a passphrase that is too
                // short.
                return Results.Redirect("/?m=phrase-courte", permanent: false, preserveMethod: false);
            }
        });

        app.MapPost("/annuaire/restaurer", async (HttpRequest requete, AnnuaireTelephones annuaire) =>
        {
            if (!VientDeCettePage(requete))
            {
                return Results.StatusCode(StatusCodes.Status403Forbidden);
            }

            var formulaire = await requete.ReadFormAsync();
            var fichier = formulaire.Files["fichier"];
            // A missing field and a zero-length upload get the same message, and neither reaches
            // the decryption step.
            if (fichier is null || fichier.Length == 0)
            {
                return Results.Redirect("/?m=fichier-manquant", permanent: false, preserveMethod: false);
            }

            // Ouvrir works on a byte array, so the whole upload is first copied into memory.
            using var memoire = new MemoryStream();
            await fichier.CopyToAsync(memoire);

            try
            {
                var lignes = SauvegardeAnnuaire.Ouvrir(memoire.ToArray(), formulaire["phrase"].ToString());
                // Fusionner returns how many lines it added or updated. For example, 3 out of 10
                // lines read gives m=restaure-3-sur-10, which MessageAnnuaire splits back into the
                // two counts.
                var ajoutes = annuaire.Fusionner(lignes);
                return Results.Redirect(
                    $"/?m=restaure-{ajoutes}-sur-{lignes.Count}", permanent: false, preserveMethod: false);
            }
            catch (InvalidOperationException)
            {
                // Mauvaise phrase, fichier abîmé, fichier d'ailleurs : sans
                // distinction.
                return Results.Redirect("/?m=illisible", permanent: false, preserveMethod: false);
            }
        });

        // Being a GET, this route has no Origin check. It encodes session.Qr at error-correction
        // level M with 8 pixels per module.
        app.MapGet("/qr.png", (ServiceAppairage appairage) =>
        {
            var session = appairage.SessionEnCours() ?? appairage.OuvrirSession();
            using var generateur = new QRCodeGenerator();
            using var donnees = generateur.CreateQrCode(session.Qr, QRCodeGenerator.ECCLevel.M);
            var png = new PngByteQRCode(donnees).GetGraphic(8);
            return Results.File(png, "image/png");
        });

        app.MapPost("/nouveau", (HttpRequest requete, ServiceAppairage appairage) =>
        {
            if (!VientDeCettePage(requete))
            {
                return Results.StatusCode(StatusCodes.Status403Forbidden);
            }

            // Unlike the GET routes, this replaces any session in progress; the redirected page
            // then picks up the new one.
            appairage.OuvrirSession();
            return Results.Redirect("/");
        });

        app.MapPost("/motdepasse", async (HttpRequest requete, ConnexionChifa connexion, CancellationToken jeton) =>
        {
            if (!VientDeCettePage(requete))
            {
                return Results.StatusCode(StatusCodes.Status403Forbidden);
            }

            var formulaire = await requete.ReadFormAsync(jeton);
            var motDePasse = formulaire["motdepasse"].ToString();

            // A blank password is ignored, but the page still redirects normally.
            if (!string.IsNullOrWhiteSpace(motDePasse))
            {
                connexion.DefinirMotDePasse(motDePasse);

                // Le nouveau mot de passe est essayé tout de suite, sans
                // attendre le prochain sondage.
                await SonderAsync(connexion, jeton);
            }

            return Results.Redirect("/");
        });

        // Révoque un appareil appairé.
        app.MapPost("/revoquer", async (HttpRequest requete, CacheAgent cache) =>
        {
            if (!VientDeCettePage(requete))
            {
                return Results.StatusCode(StatusCodes.Status403Forbidden);
            }

            var formulaire = await requete.ReadFormAsync();
            var appareilId = formulaire["appareil"].ToString();
            if (!string.IsNullOrWhiteSpace(appareilId))
            {
                // A blank device id never reaches Revoquer; an unknown id is passed on as it
                // stands.
                cache.Revoquer(appareilId);
            }
            return Results.Redirect("/");
        });
    }

    /// <summary>
    /// Une requête sans en-tête Origin, ou venue d'une origine locale, vient de
    /// la page d'appairage ; toute autre vient d'une page ouverte ailleurs dans
    /// le navigateur.
    /// </summary>
    private static bool VientDeCettePage(HttpRequest requete)
    {
        var origine = requete.Headers.Origin.ToString();
        return origine is "" || (Uri.TryCreate(origine, UriKind.Absolute, out var uri) && uri.IsLoopback);
    }

    /// <summary>
    /// Tente tout de suite une connexion, sans attendre le prochain sondage ;
    /// un échec est ignoré.
    /// </summary>
    private static async Task SonderAsync(ConnexionChifa connexion, CancellationToken jeton)
    {
        try
        {
            // The connection is opened and disposed at once; only the attempt matters. Exception
            // types other than these three still propagate to the caller.
            await using var _ = await connexion.OuvrirAsync(jeton);
        }
        catch (Exception ex) when (ex is Npgsql.NpgsqlException or TimeoutException or InvalidOperationException)
        {
        }
    }

    /// <summary>
    /// Le message à afficher pour le code passé dans l'adresse après une action
    /// sur l'annuaire ; null s'il n'y en a pas.
    /// </summary>
    private static string? MessageAnnuaire(string? code)
    {
        // This handles the case where the page is opened without any code after an action.
        if (string.IsNullOrWhiteSpace(code))
        {
            return null;
        }

        // Example: "restaure-0-sur-5" splits into the four parts with zero added, which gives the
        // "nothing changed" message with 5 numbers read. Any split that is not exactly restaure,
        // number, sur, number falls through to null.
        return code switch
        {
            "phrase-courte" =>
                "Choisissez une phrase de passe d'au moins 12 caractères. Ce fichier est fait pour sortir du poste : c'est elle, et elle seule, qui protège les numéros de vos patients. Notez-la ailleurs — sans elle, la sauvegarde est définitivement illisible.",
            "fichier-manquant" => "Choisissez le fichier de sauvegarde à restaurer.",
            "illisible" =>
                "Phrase de passe incorrecte, ou fichier abîmé. Sans la bonne phrase, cette sauvegarde ne peut pas être ouverte — personne ne peut la récupérer à votre place.",
            _ when code.Split('-') is ["restaure", var ajoutes, "sur", var lus]
                && int.TryParse(ajoutes, out var nombreAjoutes)
                && int.TryParse(lus, out var nombreLus) =>
                nombreAjoutes == 0
                    ? $"Sauvegarde lue : {Protocol.Presentation.Accord.Nom(nombreLus, "numéro")}, {Protocol.Presentation.Accord.Mot(nombreLus, "tous déjà présent", "tous déjà présents")} et plus {Protocol.Presentation.Accord.Mot(nombreLus, "récent")} ici. Rien n'a été changé."
                    : $"Sauvegarde restaurée : {Protocol.Presentation.Accord.Nom(nombreAjoutes, "numéro")} {Protocol.Presentation.Accord.Mot(nombreAjoutes, "ajouté")} ou {Protocol.Presentation.Accord.Mot(nombreAjoutes, "mis à jour", "mis à jour")} " +
                        $"sur {nombreLus} lus.",
            _ => null,
        };
    }
}

/// <summary>Ce que l'officine sait du compte et du secret qu'elle porte.</summary>
public sealed record CompteAffiche(string? Email, int VersionSecret, string? Message);

/// <summary>
/// This is the display copy of a cache entry, built for the page from each device in
/// CacheAgent.Appareils(). Compte defaults to null.
/// </summary>
public sealed record AppareilAffiche(string AppareilId, string Nom, DateTimeOffset AppaireLe, DateTimeOffset? DernierContact, string? Compte = null);
