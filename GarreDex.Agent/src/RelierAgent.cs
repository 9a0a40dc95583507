namespace GarreDex.Agent;

/// <summary>
///     Demande de liaison de ce poste à un compte.
/// </summary>
/// <remarks>
///     Le pharmacien saisit l'adresse et le mot de passe de <b>son</b> compte ; le mot de
///     passe n'est <b>jamais conservé</b> par le poste.
/// </remarks>
public sealed record RelierAgent(string Email, string MotDePasse,
   string OfficineId, string NomPoste, string VersionAgent);

/// <summary>Résultat d'une liaison réussie.</summary>
public sealed record AgentRelie(string Jeton, string Email);

/// <summary>
///     Demande du secret de l'agent : la version déjà connue et une clé publique.
/// </summary>
public sealed record DemandeSecretAgent(int VersionConnue, string ClePublique);

/// <summary>La réponse chiffrée et signée.</summary>
public sealed record ReponseSecretAgent(int Version, string Chiffre, string Signature);
