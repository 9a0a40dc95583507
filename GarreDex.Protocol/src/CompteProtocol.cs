/*
 * Request records for account sign-up, sign-in, token refresh, sign-out and resending a
 * confirmation email.
 */
namespace GarreDex.Protocol;

public sealed record InscriptionCompte(
    string Email,
    string MotDePasse,
    string NomOfficine,
    string Wilaya,
    string? Telephone,
    bool Consentement);

public sealed record ConnexionCompte(
    string Email,
    string MotDePasse,
    string AppareilId,
    string NomAppareil,
    string VersionApp);

/// <summary>
/// Refresh sends the device id along with the token, matching the device id given at sign-in.
/// </summary>
public sealed record RafraichirCompte(string JetonRafraichissement, string AppareilId);

/// <summary>Le jeton est dans le corps : une API native n'a rien d'un cookie de navigateur.</summary>
public sealed record DeconnexionCompte(string JetonRafraichissement);

public sealed record RenvoyerConfirmationCompte(string Email);
