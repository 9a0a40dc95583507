/*
 * Formats amounts, numbers and dates with the fr-DZ culture, which is fetched once into Fr and
 * also used by the other presentation classes. Amounts end with " DA" and have two decimals or
 * none. Dates use fixed day/month/year patterns, and Quand switches from relative wording to the
 * date after a week.
 */
using System.Globalization;

namespace GarreDex.Protocol.Presentation;

/// <summary>
/// Mise en forme des montants, nombres et dates, dans la culture française d'Algérie.
/// </summary>
public static class Formats
{
    public static readonly CultureInfo Fr = CultureInfo.GetCultureInfo("fr-DZ");

    /// <summary>Montant au centime près, suivi de « DA ».</summary>
    public static string Dinars(decimal montant)
    {
        return montant.ToString("N2", Fr) + " DA";
    }

    /// <summary>Montant arrondi au dinar, suivi de « DA ».</summary>
    public static string DinarsRonds(decimal montant)
    {
        return montant.ToString("N0", Fr) + " DA";
    }

    public static string Nombre(decimal valeur, int decimales)
    {
        return valeur.ToString("N" + decimales.ToString(), Fr);
    }

    public static string Jour(DateOnly jour)
    {
        return jour.ToString("dd/MM/yyyy", Fr);
    }

    /// <summary>
    /// Un mois au format <c>aaaa-MM</c> écrit en toutes lettres ; le texte
    /// reçu tel quel s'il ne se lit pas ainsi.
    /// </summary>
    public static string MoisLong(string? aaaaMm)
    {
        // Only an exact "yyyy-MM" text is rewritten, with the month name taken from fr-DZ.
        // Anything else is returned as given, and null becomes the empty string.
        if (DateTime.TryParseExact(aaaaMm, "yyyy-MM", Fr, DateTimeStyles.None, out var mois))
            return mois.ToString("MMMM yyyy", Fr);

        return aaaaMm ?? string.Empty;
    }

    public static string Jour(DateTimeOffset instant)
    {
        return instant.ToString("dd/MM/yyyy", Fr);
    }

    public static string JourEtHeure(DateTimeOffset instant)
    {
        return instant.ToString("dd/MM/yyyy 'à' HH:mm", Fr);
    }

    public static string Heure(DateTimeOffset instant)
    {
        return instant.ToString("HH:mm", Fr);
    }

    /// <summary>
    /// Le temps écoulé depuis un évènement, en termes relatifs sur une semaine,
    /// puis par sa date.
    /// </summary>
    public static string Quand(DateTimeOffset survenue, DateTimeOffset maintenant)
    {
        // Minutes, hours and days are truncated, not rounded: a 90-minute gap reads "il y a 1 h".
        // A negative gap, for an event in the future, is under 2 minutes and reads "à l'instant".
        var ecart = maintenant - survenue;

        if (ecart.TotalMinutes < 2d)
            return "à l'instant";

        if (ecart.TotalHours < 1d)
            return $"il y a {(int)ecart.TotalMinutes} min";

        if (ecart.TotalHours < 24d)
            return $"il y a {(int)ecart.TotalHours} h";

        if (ecart.TotalDays < 7d)
            return $"il y a {(int)ecart.TotalDays} j";

        return Jour(survenue);
    }
}
