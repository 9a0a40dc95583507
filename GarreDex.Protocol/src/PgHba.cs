namespace GarreDex.Protocol
{
    /// <summary>L'acces de la base de l'agent, vu de l'officine.</summary>
    public enum OuvertureBase
    {
        /// <summary>Aucune ligne applicable, ou configuration non lue.</summary>
        Inconnue,

        /// <summary>Aucune ligne ne laisse passer sans mot de passe.</summary>
        Protegee,

        /// <summary>Passage sans mot de passe depuis ce poste seulement.</summary>
        OuverteEnLocal,

        /// <summary>Passage sans mot de passe depuis tout le reseau.</summary>
        OuverteAuReseau
    }

    /// <summary>Verdict retenu par l'analyse.</summary>
    public sealed record VerdictPgHba(OuvertureBase Ouverture, string Ligne = "");
}
