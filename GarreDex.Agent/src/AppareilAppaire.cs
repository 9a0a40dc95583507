using System;

namespace GarreDex.Agent
{
    /// <summary>
    /// Un poste de l'officine que cet agent a appairé.
    /// </summary>
    public sealed record AppareilAppaire(
        string AppareilId,
        string Nom,
        byte[] CleSession,
        DateTimeOffset AppaireLe,
        DateTimeOffset? DernierContact,
        string? Compte = null);
}
