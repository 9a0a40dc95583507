/*
 * Decides whether a relay address may be used. Blank or unparsable input is refused, loopback
 * hosts accept http or https for local testing, and every other host must use https and be either
 * the relay domain itself or one of its subdomains. Valide applies the same test and returns the
 * normalized address without a trailing slash, or null.
 */
using System;

namespace GarreDex.Protocol;

/// <summary>
/// Les adresses du relais auxquelles SelvaZo accepte de s'adresser.
/// </summary>
/// <remarks>
/// <para>
/// Une URL sous notre domaine est acceptée. C'est ce qui couvre tous les
/// relais, aujourd'hui ou demain, sans que chaque pharmacie soit à jour du
/// logiciel pour en voir un nouveau. Le <c>http://</c> en clair n'est accepté
/// que sur l'hôte local, pour les essais.
/// </para>
/// </remarks>
public static class RelaisDeConfiance
{
    /// <summary>Le domaine du relais.</summary>
    public const string Domaine = "officine-dz.example";
    /// <summary>
    /// Built from Domaine with https, so the default address passes EstAutorise.
    /// </summary>
    public const string UrlParDefaut = "https://relais." + Domaine;

    /// <summary>
    /// L'adresse de l'agent, telle qu'on l'affiche.
    /// </summary>
    public const string AdresseAgentAffichee = "relais." + Domaine + "/agent";

    public static bool EstAutorise(string? adresse)
    {
        if (string.IsNullOrWhiteSpace(adresse))
            return false;

        // The input is trimmed first, so surrounding spaces do not cause a refusal; relative forms
        // are rejected by UriKind.Absolute.
        if (!Uri.TryCreate(adresse.Trim(), UriKind.Absolute, out var uri))
            return false;

        // L'essai sur le poste lui-même : http ou https.
        if (uri.IsLoopback)
            return uri.Scheme is "http" or "https";

        // Away from loopback, plain http and every other scheme are refused.
        if (uri.Scheme != Uri.UriSchemeHttps)
            return false;

        // Le domaine nu, ou un sous-domaine de lui — jamais un domaine qui ne
        // fait que lui ressembler.
        return uri.Host.Equals(Domaine, StringComparison.OrdinalIgnoreCase)
            || uri.Host.EndsWith("." + Domaine, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>L'adresse à utiliser, ou null si elle n'est pas autorisée.</summary>
    public static string? Valide(string? adresse)
        => EstAutorise(adresse) ? new Uri(adresse!.Trim()).ToString().TrimEnd('/') : null;
}
