/*
 * Works out how long a dispensed line still covers the patient, from the delivery day and the
 * declared duration, as seen from a given day. Calculer builds every instance other than the
 * shared Inconnue, because the constructor is private and the properties are private init. It
 * fills Etat and the day counts. Libelle and Explication then only turn those stored values into
 * text. A missing duration or delivery day returns the shared Inconnue instance, whose properties
 * keep their default values.
 */
namespace GarreDex.Protocol;

/// <summary>
/// Le temps pendant lequel une ligne demeure couverte, et le jour où un nouveau résultat peut repartir.
///
/// <para><see cref="Inconnue"/> quand la CNAS n'a pas renseigné la durée. L'officine ne rattrape jamais
/// une absence déclarée en fixant elle-même une durée.</para>
/// </summary>
public sealed class CouvertureTraitement
{
    /// <summary>Ce que la CNAS n'a pas renseigné.</summary>
    public static readonly CouvertureTraitement Inconnue = new();

    /// <summary>À partir de combien de jours restants le traitement est bientôt fini.</summary>
    public const int JoursImminence = 3;

    /// <summary>Au-delà, le libellé ne compte plus les jours depuis la fin et dit « terminé ».</summary>
    public const int JoursAuDelaDesquelsOnNeComptePlus = 90;

    /// <summary>
    /// Only Calculer and the Inconnue field can create instances, so outside code cannot pair a
    /// state with day counts that contradict it.
    /// </summary>
    private CouvertureTraitement() { }

    /// <summary>
    /// Only Calculer sets this. On the Inconnue instance it keeps the enum's default value.
    /// </summary>
    public EtatCouverture Etat { get; private init; }

    /// <summary>Durée de couverture déclarée, en jours. <c>0</c> lorsque l'état est <see cref="EtatCouverture.Inconnue"/>.</summary>
    public int Duree { get; private init; }

    /// <summary>Le jour où un nouveau résultat peut repartir. Pour un traitement échu, c'est aussi depuis quand il l'est.</summary>
    public DateOnly? Renouvelable { get; private init; }

    /// <summary>Jours restants pour <see cref="EtatCouverture.Couvert"/> et <see cref="EtatCouverture.BientotFini"/> ; <c>0</c> pour un traitement échu.</summary>
    public int JoursRestants { get; private init; }

    /// <summary>Jours écoulés depuis le jour où un nouveau résultat a pu repartir ; <c>0</c> hors traitement échu.</summary>
    public int JoursDepuisFin { get; private init; }

    /// <summary>La durée de couverture figure sur le résultat.</summary>
    public bool Connue => Etat != EtatCouverture.Inconnue;

    /// <summary>Traitement encore en cours.</summary>
    public bool EncoreCouvert => Etat is EtatCouverture.Couvert or EtatCouverture.BientotFini;

    /// <summary>Traitement échu : le patient peut être resservi.</summary>
    public bool PeutEtreServi => Etat == EtatCouverture.Echue;

    /// <summary>
    /// Le temps qu'il reste, en quelques mots.
    ///
    /// <para>Vide quand la CNAS n'a rien renseigné : aucune durée de couverture n'est inventée.</para>
    /// </summary>
    public string Libelle => Etat switch
    {
        EtatCouverture.Couvert => JoursRestants == 1 ? "encore 1 j" : $"encore {JoursRestants} j",
        EtatCouverture.BientotFini => JoursRestants == 1 ? "encore 1 j" : $"encore {JoursRestants} j",
        EtatCouverture.Echue when JoursDepuisFin == 0 => "à renouveler",
        EtatCouverture.Echue when JoursDepuisFin > JoursAuDelaDesquelsOnNeComptePlus => "terminé",
        EtatCouverture.Echue => $"fini depuis {JoursDepuisFin} j",
        _ => string.Empty,
    };

    // Le jour tel quel, sans réécriture de fuseau.
    private string JourRenouvelable => Renouvelable is { } jour ? Presentation.Formats.Jour(jour) : string.Empty;

    /// <summary>
    /// La phrase en clair, telle que les clients la montrent.
    /// </summary>
    public string Explication => Etat switch
    {
        EtatCouverture.Couvert or EtatCouverture.BientotFini
            => $"Traitement de {Duree} j encore en cours : le patient est couvert jusqu'au {JourRenouvelable}. "
                + $"Le resservir aujourd'hui, c'est {JoursRestants} j d'avance — la CNAS peut rejeter la ligne.",
        EtatCouverture.Echue when JoursDepuisFin == 0
            => $"Traitement de {Duree} j terminé aujourd'hui : le patient peut être resservi.",
        EtatCouverture.Echue
            => $"Traitement de {Duree} j terminé le {JourRenouvelable}, il y a {JoursDepuisFin} j : "
                + "le patient peut être resservi.",
        _ => "La CNAS n'a pas renseigné la durée de ce traitement : impossible de dire si le patient est encore couvert.",
    };

    /// <summary>
    /// Calcule la couverture à partir du jour de délivrance <paramref name="delivrance"/> et de la durée
    /// déclarée, vue depuis <paramref name="aujourdhui"/>.
    ///
    /// <para>Sans jour de délivrance ou sans durée positive, le résultat est <see cref="Inconnue"/>.</para>
    /// </summary>
    public static CouvertureTraitement Calculer(DateOnly? delivrance, int dureeJours, DateOnly aujourdhui)
    {
        // A zero or negative duration, or a missing delivery day, gives nothing to count from. The
        // shared instance is returned instead of a guessed duration.
        if (dureeJours <= 0 || delivrance is not { } jour)
        {
            return Inconnue;
        }

        // Example: delivered on 1 March with a 30-day duration, coverage ends on 31 March. That
        // day is also stored as Renouvelable.
        var finCouverture = jour.AddDays(dureeJours);
        // Subtracting DayNumber values counts whole calendar days. Seen on 28 March, 31 minus 28
        // leaves 3 days.
        var joursRestants = finCouverture.DayNumber - aujourdhui.DayNumber;

        // Zero counts as expired, so on the end day itself the patient may already be served
        // again. Libelle then shows "à renouveler" because JoursDepuisFin is 0.
        if (joursRestants <= 0)
        {
            // JoursDepuisFin is the negated difference. Seen on 5 April, joursRestants is −5 and
            // JoursDepuisFin is 5. Once it exceeds 90, Libelle says "terminé" instead of counting.
            return new CouvertureTraitement
            {
                Etat = EtatCouverture.Echue,
                Duree = dureeJours,
                Renouvelable = finCouverture,
                JoursRestants = 0,
                JoursDepuisFin = -joursRestants,
            };
        }

        // The JoursImminence limit is inclusive. One to three days left gives BientotFini, so the
        // 28 March example is BientotFini, and four days or more gives Couvert.
        return new CouvertureTraitement
        {
            Etat = joursRestants <= JoursImminence ? EtatCouverture.BientotFini : EtatCouverture.Couvert,
            Duree = dureeJours,
            Renouvelable = finCouverture,
            JoursRestants = joursRestants,
            JoursDepuisFin = 0,
        };
    }
}
