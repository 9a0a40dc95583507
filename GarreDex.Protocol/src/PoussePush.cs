using System.Collections.Generic;

namespace GarreDex.Protocol
{
    /// <summary>
    /// Alerte poussée vers l'officine : clé, type, gravité et titre.
    /// </summary>
    public sealed record AlertePoussee(string Cle, string Type, string Gravite, string Titre);

    /// <summary>Lot d'alertes à pousser vers une officine.</summary>
    public sealed record DemandePush(
        string OfficineId,
        IReadOnlyList<AlertePoussee> Alertes,
        int Reste);

    /// <summary>Inscription du jeton push d'un appareil pour une officine.</summary>
    public sealed record EnregistrementPush(string OfficineId, string AppareilId, string Jeton);
}
