namespace GarreDex.Protocol;

/// <summary>
/// Décode la décision du contrôle médical renvoyée par la CNAS.
///
/// <para>Codes : <c>0=attente · 1=accord · 2=accord partiel · 3=rejet · 4=assuré convoqué</c>.</para>
/// </summary>
public static class DecisionControleMedical
{
    /// <summary>
    /// Décodage tolérant. Code absent (NULL) ou code inconnu → <see cref="DecisionCm.Inconnue"/>.
    /// </summary>
    public static DecisionCm Depuis(int? code) => code switch
    {
        0 => DecisionCm.Attente,
        1 => DecisionCm.Accord,
        2 => DecisionCm.AccordPartiel,
        3 => DecisionCm.Rejet,
        4 => DecisionCm.Convocation,
        _ => DecisionCm.Inconnue,
    };

    /// <summary>Réponse exploitable — pas l'état <see cref="DecisionCm.Inconnue"/>.</summary>
    public static bool EstUneReponse(DecisionCm decision) => decision is
        DecisionCm.Attente or DecisionCm.Accord or DecisionCm.AccordPartiel or DecisionCm.Rejet or DecisionCm.Convocation;

    /// <summary>
    /// Libellé en clair d'une décision de contrôle médical.
    /// </summary>
    public static string Libelle(DecisionCm decision) => decision switch
    {
        DecisionCm.Attente => "En attente",
        DecisionCm.Accord => "Accord",
        DecisionCm.AccordPartiel => "Accord partiel",
        DecisionCm.Rejet => "Rejet",
        DecisionCm.Convocation => "Assuré convoqué",
        _ => "Décision inconnue",
    };

    /// <summary>
    /// Gravité : <c>critique</c> · <c>attention</c> · <c>info</c>.
    /// </summary>
    public static string Gravite(DecisionCm decision) => decision switch
    {
        DecisionCm.Accord => "info",
        DecisionCm.AccordPartiel or DecisionCm.Convocation => "attention",
        DecisionCm.Rejet => "critique",
        _ => "info",
    };
}
