/*
 * Sorts a chronic treatment into Aucun, AVenir or EnRetard for the renewal list, and supplies its
 * label, its tooltip and a colour resource key. Classer and Jours both call
 * CouvertureTraitement.Calculer with the same inputs: Classer picks the state and Jours the number
 * of days that Libelle and Explication then print. All three should therefore be called with the
 * same delivery date, duration and day.
 */
using System;

namespace GarreDex.Protocol;

/// <summary>
/// Ce que la page Renouvellements affiche pour les patients d'aujourd'hui.
/// C'est <see cref="CouvertureTraitement"/> remis au pluriel : la page porte
/// un poste entier, pas un dossier ouvert.
/// </summary>
public static class Renouvellements
{
    /// <summary>
    /// Au-dessous, il y a un traitement ponctuel et l'échéance ne dit rien de
    /// la venue.
    /// </summary>
    public const int DureeChronique = 60;

    /// <summary>Une échéance nommée ce jour-là, demain… se vit autrement qu'à trois semaines.</summary>
    public const int FenetreAVenir = 7;

    /// <summary>
    /// Au-delà, l'absence n'est plus lue comme un oubli mais comme un
    /// interrompu : un retard d'un mois sur un sartan est déjà un
    /// autre dossier, qui a trouvé une autre pharmacie.
    /// </summary>
    public const int RetardMax = 30;

    /// <summary>
    /// Là où il n'y a rien à dire, <see cref="EtatRenouvellement.Aucun"/>.
    /// </summary>
    public static EtatRenouvellement Classer(DateOnly? delivrance, int dureeJours, DateOnly aujourdhui)
    {
        // Treatments shorter than 60 days give no signal; coverage is not even computed for them.
        if (dureeJours < DureeChronique)
            return EtatRenouvellement.Aucun;

        // Unknown coverage (Connue false) also yields Aucun.
        var c = CouvertureTraitement.Calculer(delivrance, dureeJours, aujourdhui);
        if (!c.Connue)
            return EtatRenouvellement.Aucun;

        // While the treatment is still covered, only the last 7 days (FenetreAVenir) count. With 5
        // days left the state is AVenir and Libelle prints "dans 5 j"; with 8 days left nothing is
        // shown.
        if (c.EncoreCouvert)
        {
            // Plusieurs semaines de stock, ce n'est pas une fin prochaine :
            // « aujourd'hui » s'afficherait des six semaines à l'avance.
            if (c.JoursRestants > FenetreAVenir)
                return EtatRenouvellement.Aucun;

            return EtatRenouvellement.AVenir;
        }

        // Terminé aujourd'hui à l'instant où l'on calcule : le patient vient
        // pour sa reconduction ce matin, c'est la fin prochaine.
        if (c.JoursDepuisFin == 0)
            return EtatRenouvellement.AVenir;

        // Au-delà, c'est un interrompu : ne pas le redire chaque matin à
        // propos d'un dossier dont on n'y peut plus rien.
        if (c.JoursDepuisFin > RetardMax)
            return EtatRenouvellement.Aucun;

        // Whatever remains after the checks above is reported as overdue, for example a treatment
        // that ended 12 days ago.
        return EtatRenouvellement.EnRetard;
    }

    /// <summary>
    /// L'écart dont parle <see cref="Libelle"/> ou <see cref="Explication"/>,
    /// dans le sens de <see cref="EtatRenouvellement"/> : jours restants pour
    /// <see cref="EtatRenouvellement.AVenir"/>, jours de retard après.
    /// </summary>
    public static int Jours(DateOnly? delivrance, int dureeJours, DateOnly aujourdhui)
    {
        var c = CouvertureTraitement.Calculer(delivrance, dureeJours, aujourdhui);
        // Returns the days remaining while the treatment is covered, otherwise the days since it
        // ended. Jours checks neither Connue nor the 60-day minimum, so its value only means
        // something next to a state from Classer. A treatment ending today gives 0, which Libelle
        // prints as "aujourd'hui".
        return c.EncoreCouvert ? c.JoursRestants : c.JoursDepuisFin;
    }

    /// <summary>Le libellé court d'une ligne.</summary>
    public static string Libelle(EtatRenouvellement etat, int jours) => etat switch
    {
        EtatRenouvellement.AVenir => jours == 0 ? "aujourd'hui" : jours == 1 ? "demain" : $"dans {jours} j",
        EtatRenouvellement.EnRetard => "depuis " + Presentation.Accord.Nom(jours, "jour", null),
        _ => string.Empty,
    };

    /// <summary>
    /// L'infobulle du chronique : savoir <em>pourquoi</em> le signal est là.
    /// </summary>
    public static string Explication(EtatRenouvellement etat, int jours) => etat switch
    {
        EtatRenouvellement.AVenir => jours == 0
            ? "Son traitement se termine aujourd'hui : il peut se présenter d'un instant à l'autre."
            : $"Son traitement se termine dans {jours} j. Ayez la boîte en rayon : sinon il repartira "
              + "la chercher ailleurs.",
        EtatRenouvellement.EnRetard => $"Son traitement est fini depuis {jours} j et il n'est pas repassé ICI. Vous ne voyez "
                                     + "pas ce qu'il achète ailleurs : ou bien il s'est servi dans une autre officine, ou bien il a interrompu un traitement de fond.",
        _ => string.Empty,
    };

    /// <summary>
    /// Ce projet n'a pas de référence UI : on renvoie le nom d'une clé
    /// ressource M3.
    /// </summary>
    public static string CleCouleur(EtatRenouvellement etat) => etat switch
    {
        EtatRenouvellement.AVenir => "M3Primary",
        EtatRenouvellement.EnRetard => "M3Avertissement",
        _ => "M3OnSurfaceVariant",
    };
}
