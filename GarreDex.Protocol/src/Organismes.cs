namespace GarreDex.Protocol;

/// <summary>
/// Reconnaît l'organisme auquel appartient un centre CASNAM, à partir de son
/// <c>CoCentCasnam</c> — la colonne déjà disponible pour chaque dépense du
/// bordereau (XLSR).
/// </summary>
/// <remarks>
/// La CASNOS a un centre propre (<c>80900</c>), tout comme "Hors CHIFA" (<c>90902</c>) ;
/// tout autre code d'au moins cinq caractères est rattaché à un centre CNAS.
/// </remarks>
public static class Organismes
{
    /// <summary>Raison lisible, à afficher sur le suivi d'une dépense CASNOS.</summary>
    public const string RaisonCasnos = "La CASNOS ne répond pas au suivi des bordereaux de la CNAS : son règlement se vérifie sur ses propres relevés.";

    /// <summary>Reconnaît l'organisme à partir d'un code CASNAM.</summary>
    public static Organisme Depuis(string? codeCentre) => codeCentre?.Trim() switch
    {
        "80900" => Organisme.Casnos,
        "90902" => Organisme.HorsChifa,
        "" or null => Organisme.Inconnu,
        // un code d'au moins 5 caractères relève d'un centre CNAS
        { Length: >= 5 } => Organisme.Cnas,
        _ => Organisme.Inconnu,
    };

    /// <summary>
    /// VRAI si on peut espérer une réponse chiffrée du centre à ce sujet (rejet
    /// booléen + montant payé) — donc pour toute dépense qui ne relève pas de la CASNOS.
    /// FAUX pour la CASNOS, qui ne répond pas à ce sujet.
    /// </summary>
    public static bool CnasPeutRepondre(Organisme organisme) => organisme != Organisme.Casnos;

    /// <summary>Libellé court, pour l'affichage.</summary>
    public static string Libelle(Organisme organisme) => organisme switch
    {
        Organisme.Cnas => "CNAS",
        Organisme.Casnos => "CASNOS",
        Organisme.HorsChifa => "Hors CHIFA",
        _ => "Organisme inconnu",
    };
}
