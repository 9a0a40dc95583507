/*
 * Builds the whole pairing page as one HTML string, using only the values passed in and reading no
 * other state. Rendre stacks four sections, in this order: code and QR, workstation status, paired
 * phones, and the phone directory. Each section comes from a helper that composes Html values, and
 * Rendre wraps the result in a fixed head with inline CSS. Every action on the page is a POST form
 * to a local path (/nouveau, /revoquer, /compte/relier, /compte/delier, /annuaire/sauver,
 * /annuaire/restaurer), and the QR image loads from /qr.png, so those routes must answer for the
 * page to work.
 */
using System.Runtime.Versioning;

namespace GarreDex.Agent;

/// <summary>
///     La page d'appairage, en HTML.
/// </summary>
/// <remarks>
///     <para>
///         Rendu à part et <b>pur</b> : entièrement testable sans serveur, et reproductible.
///     </para>
/// </remarks>
public static class PageAppairageRendu
{
    /// <summary>Rend la page complète.</summary>
    [SupportedOSPlatform("windows")]
    public static string Rendre(string code, DateTimeOffset expire, string officineId,
     bool baseAccessible, bool relaisEnLigne, IReadOnlyList<AppareilAffiche> appareils,
     long numerosConnus = 0, string messageAnnuaire = null, DateOnly? derniereSauvegarde = null,
     CompteAffiche compte = null)
    {
        // Only appareils is checked here; a null compte is replaced below by an account with no
        // email and no message, and the two null messages simply hide their paragraphs.
        ArgumentNullException.ThrowIfNull(appareils);

        // The argument order is the visual order of the sections on the page, top to bottom.
        var contenu = Html.Suite(
         Html.Balise("h1", Html.Texte("GarreDex")),
         Html.Balise("p", Html.Texte("Appairez votre téléphone à ce poste."),
          ("class", "sous")),
         SectionCode(code, expire, officineId),
         SectionEtat(baseAccessible, relaisEnLigne, compte ?? new CompteAffiche(null, 0, null)),
         SectionAppareils(appareils),
         SectionAnnuaire(numerosConnus, messageAnnuaire, derniereSauvegarde));

        // The doctype, French language tag, UTF-8 charset and mobile viewport are fixed text, and
        // Styles is inlined so the page needs no stylesheet request; the QR image is its only
        // other fetch.
        return "<!doctype html>\n"
         + "<html lang=\"fr\"><head><meta charset=\"utf-8\">\n"
         + "<meta name=\"viewport\" content=\"width=device-width,initial-scale=1\">\n"
         + "<title>GarreDex — appairage</title>\n"
         + $"<style>{Styles}</style></head><body><main>{contenu}</main></body></html>";
    }

    /// <summary>
    /// The typed code is the fallback when scanning does nothing; expire is shown through
    /// Formats.Heure, and the "Nouveau code" form posts to /nouveau with no fields at all.
    /// </summary>
    private static Html SectionCode(string code, DateTimeOffset expire, string officineId) =>
     Html.Balise("section", Html.Suite(
      Html.Balise("h2", Html.Texte("Scannez avec l'appareil photo de votre téléphone")),
      Html.Vide("img", ("src", "/qr.png"), ("alt", "QR d'appairage")),
      Html.Balise("p",
       Html.Balise("small", Html.Suite(
        Html.Texte("L'application s'ouvrira et s'appairera toute seule."), Html.Litteral("<br>"),
        Html.Texte("Si le téléphone ne propose rien, saisissez ce code dans l'application :"))),
       ("class", "centre")),
      Html.Balise("div", Html.Texte(code), ("class", "code")),
      Html.Balise("p",
       Html.Balise("small",
        Html.Texte($"Officine {officineId} — valable jusqu'à "
         + Protocol.Presentation.Formats.Heure(expire))),
       ("class", "centre")),
      Formulaire("/nouveau", Bouton("Nouveau code", discret: true), "centre")));

    /// <summary>
    /// The base line picks one of three texts: accessible; not accessible with no account email, so
    /// the station must be linked; or not accessible although linked, for example baseAccessible
    /// false with Email set gives the "pas encore accessible" text. The login form is offered only
    /// when the base is unreachable and no email is known, and the unlink form only when an email
    /// is present, so the two never appear together. The account message is shown only when it is
    /// not blank, and the login block is a static lambda because it uses none of the parameters.
    /// </summary>
    private static Html SectionEtat(bool baseAccessible, bool relaisEnLigne, CompteAffiche compte) =>
     Html.Balise("section", Html.Suite(
      Html.Balise("h2", Html.Texte("État du poste")),
      LigneEtat(baseAccessible, baseAccessible
       ? "Base CHIFA accessible"
       : compte.Email is null
        ? "Ce poste doit être relié à votre compte pour lire la base CHIFA"
        : "La base CHIFA n'est pas encore accessible depuis ce poste"),
      LigneEtat(relaisEnLigne, relaisEnLigne
       ? "Relié au relais — votre téléphone peut vous joindre de l'extérieur"
       : "Relais injoignable — l'appairage et la consultation à distance attendent"),
      Html.Si(compte.Email is not null,
       () => Html.Suite(
        LigneEtat(true, "Poste relié au compte " + compte.Email),
        Formulaire("/compte/delier", Bouton("Délier ce poste", discret: true)))),
      Html.Si(!string.IsNullOrWhiteSpace(compte.Message),
       () => Html.Balise("p", Html.Balise("small", Html.Texte(compte.Message)),
        ("class", "message"))),
      Html.Si(!baseAccessible && compte.Email is null, static () => Html.Suite(
       Html.Balise("p", Html.Texte(
        "Connectez-vous une fois avec votre compte : ce poste s'occupe du reste.")),
       Html.Balise("form",
        Html.Suite(
         Html.Vide("input", ("type", "email"), ("name", "email"),
          ("autocomplete", "username"), ("placeholder", "Adresse de votre compte"),
          ("required", "required")),
         Html.Vide("input", ("type", "password"), ("name", "motdepasse"),
          ("autocomplete", "current-password"), ("placeholder", "Mot de passe de votre compte"),
          ("required", "required")),
         Bouton("Relier ce poste", discret: false)),
        ("method", "post"), ("action", "/compte/relier"), ("class", "motdepasse")),
       Html.Balise("p",
        Html.Balise("small", Html.Texte(
         "C'est le compte de l'application GarreDex (ou votre compte SuperPharm). "
          + "Vos identifiants ne sont pas conservés sur ce poste.")))))));
    /// <summary>
    /// An empty list shows a short "none yet" line instead of an empty table; otherwise each device
    /// becomes one table row through LigneAppareil.
    /// </summary>
    private static Html SectionAppareils(IReadOnlyList<AppareilAffiche> appareils) =>
     Html.Balise("section", Html.Suite(
      Html.Balise("h2", Html.Texte("Téléphones appairés")),
      appareils.Count == 0
       ? Html.Balise("p", Html.Balise("small", Html.Texte("Aucun pour l'instant.")))
       : Html.Balise("table", Html.Chaque(appareils, LigneAppareil))));

    /// <summary>
    /// The account line is added only for a non-empty Compte, and a missing DernierContact reads
    /// "jamais connecté". The revoke form sends AppareilId in the hidden field "appareil" to
    /// /revoquer, so that id is what the server receives to pick the phone.
    /// </summary>
    private static Html LigneAppareil(AppareilAffiche appareil) => Html.Balise("tr", Html.Suite(
     Html.Balise("td", Html.Suite(
      Html.Texte(appareil.Nom),
      appareil.Compte is { Length: > 0 } compte
       ? Html.Suite(Html.Litteral("<br>"), Html.Balise("small", Html.Texte("compte " + compte)))
       : Html.Texte(""),
      Html.Litteral("<br>"),
      Html.Balise("small", Html.Texte(
       $"appairé le {Protocol.Presentation.Formats.JourEtHeure(appareil.AppaireLe)}"
        + (appareil.DernierContact is { } vu
         ? " — vu le " + Protocol.Presentation.Formats.JourEtHeure(vu)
         : " — jamais connecté"))))),
     Html.Balise("td", Formulaire("/revoquer", Html.Suite(
      Html.Vide("input", ("type", "hidden"), ("name", "appareil"),
       ("value", appareil.AppareilId)),
      Bouton("Révoquer", discret: true))), ("class", "actions"))));

    /// <summary>
    ///     L'annuaire des téléphones : état, sauvegarde, restauration.
    /// </summary>
    /// <remarks>
    ///     Le fichier est chiffré avec une phrase <b>que le poste ne garde pas</b> : l'oublier
    ///     rend la sauvegarde définitivement illisible. C'est dit rudement, parce que c'est
    ///     vrai.
    /// </remarks>
    private static Html SectionAnnuaire(long numeros, string message, DateOnly? derniere) =>
     Html.Balise("section", Html.Suite(
      Html.Balise("h2", Html.Texte("Annuaire des téléphones")),
      Html.Balise("p", Html.Balise("small", Html.Texte(
       EtatAnnuaire(numeros, derniere)))),
      Html.Si(message is { Length: > 0 },
       () => Html.Balise("p", Html.Balise("small", Html.Texte(message)),
        ("class", "message"))),
      Html.Balise("h3", Html.Texte("Enregistrer une sauvegarde")),
      Html.Balise("form",
       Html.Suite(
        Html.Vide("input", ("type", "password"), ("name", "phrase"),
         ("minlength", "12"), ("placeholder", "Phrase de passe (12 caractères au moins)"),
         ("required", "required")),
        Bouton("Télécharger", discret: false)),
       ("method", "post"), ("action", "/annuaire/sauver"), ("class", "motdepasse")),
      Html.Balise("p",
       Html.Balise("small", Html.Texte(
        "Le fichier est chiffré par cette phrase, et par elle seule — il est fait pour être copié "
         + "sur une clé USB. NOTEZ-LA AILLEURS QUE SUR CE POSTE : sans elle, personne ne peut "
         + "rouvrir la sauvegarde, pas même nous."))),
      Html.Balise("h3", Html.Texte("Restaurer une sauvegarde")),
      Html.Balise("form",
       Html.Suite(
        Html.Vide("input", ("type", "file"), ("name", "fichier"),
         ("accept", ".scoann"), ("required", "required")),
        Html.Vide("input", ("type", "password"), ("name", "phrase"),
         ("placeholder", "Phrase de passe du fichier"), ("required", "required")),
        Bouton("Restaurer", discret: true)),
       ("method", "post"), ("action", "/annuaire/restaurer"),
       ("enctype", "multipart/form-data"), ("class", "motdepasse")),
      Html.Balise("p",
       Html.Balise("small", Html.Texte(
        "La restauration AJOUTE à ce qui est déjà là : pour chaque patient, le numéro le plus "
         + "récent est conservé. Rien n'est effacé.")))));

    /// <summary>
    /// Chooses the one status sentence shown above the directory's backup and restore forms.
    /// </summary>
    private static string EtatAnnuaire(long numeros, DateOnly? derniere)
    {
        // With zero numbers there is nothing to lose, so the backup date is not mentioned even
        // when derniere is set.
        if (numeros == 0)
        {
            // The two strings are joined with + so the sentence stays one line of text on the
            // page.
            return "Aucun numéro saisi pour l'instant. Ils s'ajoutent depuis la fiche d'un patient, "
             + "dans l'application.";
        }

        // Only exactly 1 takes the singular; 3 gives "3 numéros saisis".
        var decompte = numeros == 1 ? "1 numéro saisi" : $"{numeros} numéros saisis";

        // With a date, the text warns that numbers added since that day exist only on this
        // station; with no date, it warns in capitals that nothing has ever been backed up and a
        // reinstall loses them.
        return derniere is { } jour
         ? $"{decompte} sur ce poste. Dernière sauvegarde le "
            + Protocol.Presentation.Formats.Jour(jour)
            + " : tout ce qui a été ajouté depuis n'existe qu'ici."
         : $"{decompte} sur ce poste, et AUCUNE sauvegarde. Rien ne les sauvegarde à votre place : "
            + "si ce poste est réinstallé, ils sont perdus.";
    }

    /// <summary>
    /// The empty span is the coloured dot: class "pastille ok" or "pastille non" picks the accent
    /// or alert colour defined in Styles, and the text follows it in a flex row.
    /// </summary>
    private static Html LigneEtat(bool ok, string texte) => Html.Balise("div", Html.Suite(
     Html.Balise("span", Html.Rien, ("class", ok ? "pastille ok" : "pastille non")),
     Html.Balise("span", Html.Texte(texte))), ("class", "etat"));

    /// <summary>
    /// Both variants are submit buttons; "discret" only adds a class that Styles renders with a
    /// transparent background and the ink colour instead of the filled accent.
    /// </summary>
    private static Html Bouton(string libelle, bool discret) => discret
     ? Html.Balise("button", Html.Texte(libelle), ("class", "discret"), ("type", "submit"))
     : Html.Balise("button", Html.Texte(libelle), ("type", "submit"));

    /// <summary>
    /// Every form here posts; the class attribute is emitted only when classe is given, so forms
    /// without one carry no empty class.
    /// </summary>
    private static Html Formulaire(string action, Html contenu, string classe = null) =>
     classe is null
      ? Html.Balise("form", contenu, ("method", "post"), ("action", action))
      : Html.Balise("form", contenu, ("method", "post"), ("action", action), ("class", classe));

    /// <summary>
    /// Colours are CSS variables: the dark-mode media query overrides background, ink and line
    /// colours but keeps the accent and alert colours. Pixelated rendering keeps the QR modules
    /// sharp when the image is scaled to at most 260px or 70vw, and form.motdepasse lays its inputs
    /// and button out in a wrapping row.
    /// </summary>
    private const string Styles =
     ":root { color-scheme: light dark; --fond:#fff; --encre:#14181d; --trait:#dde3ea; --accent:#0f7b5f; --alerte:#b4232a; }\n"
     + "@media (prefers-color-scheme: dark) { :root { --fond:#14181d; --encre:#e8edf2; --trait:#2a3340; } }\n"
     + "body { margin:0; padding:24px 16px; background:var(--fond); color:var(--encre);\n"
     + "       font:16px/1.55 system-ui,Segoe UI,sans-serif; }\n"
     + "main { max-width:720px; margin:0 auto; }\n"
     + "h1 { font-size:1.35rem; margin:0 0 4px; }\n"
     + "h2 { font-size:1rem; margin:0 0 8px; }\n"
     + "p.sous { color:#7a8795; margin:0 0 24px; }\n"
     + "section { border:1px solid var(--trait); border-radius:12px; padding:20px; margin-bottom:16px; }\n"
     + ".code { font:700 1.9rem/1.2 ui-monospace,Consolas,monospace; letter-spacing:.08em;\n"
     + "        text-align:center; margin:12px 0; }\n"
     + "img { display:block; margin:0 auto; width:min(260px,70vw); height:auto; image-rendering:pixelated; }\n"
     + ".etat { display:flex; gap:10px; align-items:center; padding:6px 0; }\n"
     + ".pastille { width:10px; height:10px; border-radius:50%; flex:0 0 auto; }\n"
     + ".ok { background:var(--accent); } .non { background:var(--alerte); }\n"
     + ".centre { text-align:center; }\n"
     + "button { font:inherit; padding:9px 16px; border-radius:8px; border:1px solid var(--trait);\n"
     + "         background:var(--accent); color:#fff; cursor:pointer; }\n"
     + "button.discret { background:transparent; color:var(--encre); }\n"
     + "input[type=password], input[type=email] { font:inherit; padding:9px 12px; border-radius:8px;\n"
     + "         border:1px solid var(--trait); background:var(--fond); color:var(--encre); width:240px; }\n"
     + "form.motdepasse { margin-top:14px; display:flex; gap:8px; flex-wrap:wrap; }\n"
     + "table { width:100%; border-collapse:collapse; } td { padding:8px 0; border-top:1px solid var(--trait); }\n"
     + "td.actions { text-align:right; }\n"
     + "small { color:#7a8795; }\n"
     + "h3 { font-size:1rem; margin:18px 0 8px; }\n"
     + "p.message small { color:var(--encre); font-weight:600; }";
}
