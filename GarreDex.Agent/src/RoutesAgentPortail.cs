/*
 * Paths of the portal routes the agent calls to link, unlink and fetch the CHIFA secret, plus the
 * reason code reported when no portal is linked.
 */
namespace GarreDex.Agent;

/// <summary>
/// Les routes que l'agent appelle sur le portail, côté agent.
/// </summary>
public static class RoutesAgentPortail
{
    public const string Relier = "/api/selvazo/v1/agent/relier";
    public const string Delier = "/api/selvazo/v1/agent/delier";

    public const string Secret = "/api/selvazo/v1/agent/chifa/secret";

    /// <summary>
    /// Raison signalée quand l'agent n'est relié à aucun portail.
    /// </summary>
    public const string RaisonAgentNonRelie = "agent_non_relie";
}
