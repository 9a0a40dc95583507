/*
 * String codes for alert kinds. Each code with a comment is written only by the server, and four
 * of them are written every day. AvisControleMedical and DemandeCmSansReponse carry no such note,
 * so they are the only two not marked as server-only. All values are lowercase hyphenated strings.
 */
namespace GarreDex.Protocol;

public static class TypesAlerte
{
    /// <summary>
    /// Holds the same string as TypesRequete.AvisCm, so a reader must know which table a code came
    /// from to tell an alert from a request.
    /// </summary>
    public const string AvisControleMedical = "avis-cm";
    public const string DemandeCmSansReponse = "cm-sans-reponse";

    /// <summary>Écrite par le serveur, jamais émise par un poste.</summary>
    public const string BordereauPaye = "bordereau-paye";

    /// <summary>Écrite par le serveur chaque journée, jamais émise par un poste.</summary>
    public const string CreanceAgee = "creance-agee";

    /// <summary>Écrite par le serveur chaque journée, jamais émise par un poste.</summary>
    public const string DroitsExpirent = "droits-expirent";

    /// <summary>Écrite par le serveur chaque journée, jamais émise par un poste.</summary>
    public const string ChifaPerime = "chifa-perime";

    /// <summary>Écrite par le serveur, jamais émise par un poste.</summary>
    public const string RuptureNonTransmise = "rupture-non-transmise";

    /// <summary>Écrite par le serveur, jamais émise par un poste.</summary>
    public const string BaseOuverte = "base-ouverte";

    /// <summary>Écrite par le serveur, jamais émise par un poste.</summary>
    public const string AnnuaireNonSauvegarde = "annuaire-non-sauvegarde";

    /// <summary>Écrite par le serveur, jamais émise par un poste.</summary>
    public const string PosteMuet = "poste-muet";
}
