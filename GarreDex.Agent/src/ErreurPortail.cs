namespace GarreDex.Agent;

/// <summary>Le verdict du portail : un motif, <c>Raison</c>, et un texte lisible, <c>Message</c>.</summary>
public sealed record ErreurPortail(string Raison, string Message);
