/*
 * Turns raw figures into short French phrases: durations, a median typical month, an amount in
 * typical months, the rejected share of a claim batch, the effect of an outdated CHIFA list and a
 * month-over-month variation. MoisTypique produces the value that EnMoisDActivite expects; the
 * other methods stand alone. Each returns null when its input cannot give a meaningful phrase, and
 * numbers pass through Formats.
 */
namespace GarreDex.Protocol.Presentation;

/// <summary>
/// Traduit des chiffres bruts en repères lisibles : durées, poids d'un montant,
/// variations d'un mois sur l'autre.
/// </summary>
public static class Significations
{
    /// <summary>
    /// The average month length in days (365.25 / 12), used to turn days into months.
    /// </summary>
    private const double JoursParMois = 30.44;

    /// <summary>
    /// Une durée en jours jusqu'à deux mois, puis en mois, puis en ans et mois.
    /// </summary>
    public static string Duree(int jours)
    {
        if (jours < 0)
            return "0 jour";

        if (jours <= 1)
            return $"{jours} jour";

        if (jours < 60)
            return $"{jours} jours";

        if (jours < 365)
        {
            // Example: 100 days gives 100 / 30.44 ≈ 3.29, which rounds to "3 mois". 60 days gives
            // 1.97, which rounds to 2.
            var mois = (int)Math.Round(jours / JoursParMois, MidpointRounding.AwayFromZero);
            return mois > 1 ? $"{mois} mois" : "1 mois";
        }

        // Example: 800 days gives 2 whole years and 70 days left, about 2.30 months, so "2 ans et
        // 2 mois". With 729 days, the 364 days left round to 12 months, which carry into a year,
        // giving "2 ans".
        var ans = jours / 365;
        var moisRestants = (int)Math.Round((jours - ans * 365) / JoursParMois, MidpointRounding.AwayFromZero);
        if (moisRestants >= 12)
        {
            ans++;
            moisRestants = 0;
        }

        var texteAns = ans == 1 ? "1 an" : $"{ans} ans";
        return moisRestants != 0 ? $"{texteAns} et {moisRestants} mois" : texteAns;
    }

    /// <summary>
    /// La médiane des mois d'activité non nuls ; rien s'il y en a moins que
    /// <paramref name="minimumMois"/>.
    /// </summary>
    public static decimal? MoisTypique(IReadOnlyList<decimal> mois, int minimumMois = 3)
    {
        ArgumentNullException.ThrowIfNull(mois);

        // Zero and negative months are dropped before sorting. Example: [0, 10, 30, 20, 40]
        // becomes [10, 20, 30, 40]; the count is even, so the median is (20 + 30) / 2 = 25.
        var tries = mois.Where(m => m > 0m).OrderBy(m => m).ToList();
        if (tries.Count < minimumMois)
            return null;

        var milieu = tries.Count / 2;
        return tries.Count % 2 == 1
            ? tries[milieu]
            : (tries[milieu - 1] + tries[milieu]) / 2m;
    }

    /// <summary>
    /// Un montant ramené en mois d'activité habituelle ; rien s'il pèse moins
    /// d'un demi-mois ou si le mois typique est inconnu.
    /// </summary>
    public static string? EnMoisDActivite(decimal montant, decimal? moisTypique)
    {
        if (montant <= 0m || moisTypique is not decimal typique || typique <= 0m)
            return null;

        // Example: 30 000 over a typical 20 000 gives 1.5, which is not below 1.5, so the phrase
        // cites 1.5 months with one decimal. From 0.5 up to just under 1.5, the fixed "près d'un
        // mois" is used.
        var enMois = montant / typique;
        if (enMois < 0.5m)
            return null;

        if (enMois < 1.5m)
            return "soit près d'un mois de votre activité CNAS habituelle";

        return "soit environ " + Formats.Nombre(enMois, 1) + " mois de votre activité CNAS habituelle";
    }

    /// <summary>
    /// La part rejetée d'un bordereau, et le nombre d'ordonnances concernées.
    /// </summary>
    public static string? PoidsDuRejet(decimal rejete, decimal attendu, int nbRejetees, int nbFactures)
    {
        if (rejete <= 0m || attendu <= 0m || nbFactures <= 0)
            return null;

        // Below 1 % the share keeps one decimal, otherwise none. Example: 50 rejected out of 10
        // 000 gives 0.5 with one decimal.
        var part = rejete / attendu * 100m;
        var ordonnances = nbRejetees == 1 ? "1 ordonnance" : $"{nbRejetees} ordonnances";
        return $"{Formats.Nombre(part, part < 1m ? 1 : 0)} % du bordereau · {ordonnances} sur {nbFactures}";
    }

    /// <summary>
    /// Ce qu'entraîne une liste CHIFA en retard de mise à jour ; rien si elle est à jour
    /// ou si la liste n'est pas connue.
    /// </summary>
    public static string? ConsequenceListe(string? nom, string? verdict)
    {
        // Only these two verdict strings produce text. Only "Tarifs de référence" distinguishes
        // the two levels; the other two named lists give one sentence each, and any other name
        // gives null.
        if (verdict is not ("en-retard" or "tres-en-retard"))
            return null;

        var tresEnRetard = verdict == "tres-en-retard";

        return nom switch
        {
            "Tarifs de référence" => tresEnRetard
                ? "Vous facturez sur des tarifs périmés : les rejets arrivent au bordereau, sans motif lisible."
                : "Des tarifs ont pu changer depuis votre dernière mise à jour.",
            "Catalogue médicaments" => "Les médicaments entrés à la nomenclature depuis ne sont pas dans votre catalogue.",
            "Liste noire" => "Une carte bloquée depuis cette date passerait sans être signalée.",
            _ => null,
        };
    }

    /// <summary>
    /// L'évolution d'un mois sur le précédent, dite stable sous 2 %.
    /// </summary>
    public static string? Variation(decimal courant, decimal precedent)
    {
        if (precedent <= 0m)
            return null;

        // Example: 105 against 100 gives +5, so "+5 % …". 101 against 100 gives 1, which is below
        // 2, so "stable". For 90 against 100, the minus sign comes from the number formatting.
        var ecart = (courant - precedent) / precedent * 100m;
        if (Math.Abs(ecart) < 2m)
            return "stable sur le mois précédent";

        if (ecart > 0m)
            return "+" + Formats.Nombre(ecart, 0) + " % sur le mois précédent";

        return Formats.Nombre(ecart, 0) + " % sur le mois précédent";
    }
}
