using GarreDex.Protocol.Presentation;

namespace GarreDex.Protocol;

/// <summary>
/// Insuline et CNAS : la CNAS ne rembourse l'insuline qu'à partir de 75 ans, ou si elle
/// figure dans le traitement spécifique déclaré sur la carte du bénéficiaire.
/// </summary>
public static class InsulineCnas
{
    /// <summary>Âge à partir duquel l'insuline est couverte par l'âge.</summary>
    public const int AgeCouvert = 75;

    // Préfixe commun aux écritures de la dénomination, cherché sans tenir compte de la casse.
    private const string Marqueur = "INSULIN";

    /// <summary>
    /// Vrai quand la ligne est une insuline — d'après la dénomination commune. Ne
    /// s'appuie pas sur le tarif.
    /// </summary>
    public static bool EstInsuline(string? nomDci) =>
        nomDci is { Length: > 0 } && nomDci.Contains(Marqueur, System.StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Mention d'officine pour une insuline déjà servie :
    /// (1) patient couvert par l'âge ;
    /// (2) âge inconnu → s'assurer du traitement spécifique ;
    /// (3) âge connu et inférieur → à vérifier avant de servir.
    /// Rend <c>null</c> quand le bénéficiaire n'a pas reçu d'insuline.
    /// </summary>
    public static TexteColore? Mention(bool aRecuDeLInsuline, int? ansAuMoins) =>
        (aRecuDeLInsuline, ansAuMoins) switch
        {
            (false, _) => null,
            // Déjà couverte par l'âge : rien à faire, l'officine peut délivrer.
            (true, int age) when age >= AgeCouvert => new TexteColore(
                $"Insuline : couverte par l'âge ({AgeCouvert} ans et plus).", "M3Primary"),
            // Âge inconnu : on avertit et on renvoie à la vérification de la carte.
            (true, null) => new TexteColore(
                "Insuline déjà servie, et l'âge de ce bénéficiaire n'est pas connu sur ce poste. "
                + $"La CNAS ne rembourse l'insuline qu'à partir de {AgeCouvert} ans, ou si elle "
                + "figure dans le traitement spécifique déclaré sur la carte.",
                "M3Avertissement"),
            // En dessous de l'âge : seul le traitement spécifique la couvre.
            (true, _) => new TexteColore(
                $"Insuline déjà servie avant {AgeCouvert} ans. La CNAS ne la rembourse alors que si "
                + "elle figure dans le traitement spécifique déclaré sur la carte : à vérifier avant de servir.",
                "M3Avertissement"),
        };
}
