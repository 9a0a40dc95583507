namespace GarreDex.Protocol;

/// <summary>
/// La lecture des dates que la CNAS envoie.
///
/// <para>Le protocole IFTA n'écrit jamais une date nulle : il émet une date impossible, comme
/// <c>01/01/1900</c>. Ces dates sont ramenées à null. La vérité d'une date de document est sa date
/// nue, sans décalage de fuseau.</para>
/// </summary>
public static class DatesChifa
{
    /// <summary>
    /// Le plancher des dates crédibles : le premier janvier de l'an 2000. Toute date antérieure est
    /// tenue pour absente.
    /// </summary>
    public static readonly DateTime PlancherCredible = new(2000, 1, 1);

    /// <summary>Le jour-horaire s'il est digne de foi ; sinon null.</summary>
    public static DateTimeOffset? Reelle(DateTime? valeur) =>
        valeur is null || valeur.Value == default || valeur.Value < PlancherCredible
            ? null
            : new DateTimeOffset(DateTime.SpecifyKind(valeur.Value, DateTimeKind.Unspecified), TimeSpan.Zero);

    /// <summary>Le jour seul, date nue ; sinon null.</summary>
    public static DateOnly? ReelleJour(DateTime? valeur) =>
        Reelle(valeur) is { } t ? DateOnly.FromDateTime(t.DateTime) : null;

    /// <summary>Âge en jours depuis le jour indiqué jusqu'à aujourd'hui ; null si absent.</summary>
    public static int? AgeJours(DateTime? valeur, DateOnly aujourdhui) =>
        ReelleJour(valeur) is { } jour ? Math.Max(0, aujourdhui.DayNumber - jour.DayNumber) : null;
}
