namespace GarreDex.Agent;

/// <summary>
/// L'issue d'un échange avec le portail : réussite ou non, et un message.
/// </summary>
public sealed record IssuePortail(bool Ok, string Message);
