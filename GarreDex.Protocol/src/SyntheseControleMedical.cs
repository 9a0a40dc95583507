/*
 * Reads a medical-control journal and turns it into plain sentences. Construire calls four checks
 * in a fixed order: requests with no opinion, refused value, summonses, then repeat beneficiaries.
 * It keeps only the checks that return a conclusion, so the list order is the display order. The
 * checks share no state, and each one reads only the JournalCm it is given. Plural agreement and
 * number formatting come from the Presentation helpers.
 */
namespace GarreDex.Protocol;

/// <summary>Ce que dit le journal d'une ordonnance passée devant le contrôle médical.</summary>
/// <remarks>
/// <para>
/// Le même langage que les synthèses de facture : des phrases, en tête.
/// Sur ce journal-ci, le chiffre utile n'est pas un volume mais un <b>silence</b> —
/// une demande qui n'a pas reçu d'avis — et une <b>récidive</b>, qu'un gabarit
/// ne peut pas signaler parce qu'il ne se répète pas.
/// </para>
/// </remarks>
public static class SyntheseControleMedical {

    /// <summary>Part d'un passage devenue une habitude au comptoir — trois passages et plus.</summary>
    public const int PassagesHabitue = 3;

    /// <summary>Âge au-delà duquel une demande sans réponse n'est plus un simple retard.</summary>
    public const int JoursSansReponseAnormal = 90;

    /// <summary>
    /// Proportion d'une demande encore sans réponse, au-delà de laquelle l'avertissement
    /// monte d'un cran.
    /// </summary>
    public const decimal PartSansReponseElevee = 30m;

    /// <summary>
    /// Ordonnée pour l'affichage : ce qui bloque ou manque d'abord, puis ce qui
    /// s'est produit, puis ce qui relève de la fidélité au comptoir.
    /// Un élément neutre n'apparaît que s'il a quelque chose à dire — jamais pour meubler.
    /// </summary>
    public static IReadOnlyList<Conclusion> Construire(JournalCm journal)
    {
        var r = new List<Conclusion>();
        // A null journal gives an empty list. The checks below have no null guard of their own and
        // dereference the journal directly.
        if (journal is null)
        {
            return r;
        }

        var silence = Silence(journal);
        if (silence is not null)
        {
            r.Add(silence);
        }

        var coupe = Coupe(journal);
        if (coupe is not null)
        {
            r.Add(coupe);
        }

        var convocations = Convocations(journal);
        if (convocations is not null)
        {
            r.Add(convocations);
        }

        var habitues = Habitues(journal);
        if (habitues is not null)
        {
            r.Add(habitues);
        }

        return r;
    }

    /// <summary>
    /// Demandes envoyées au contrôle médical et sans aucun avis rendu.
    /// </summary>
    public static Conclusion? Silence(JournalCm j)
    {
        if (j.NbEnAttente <= 0)
        {
            return null;
        }

        // Requests sent is pending plus rendered. The sum can be null (hence the ??), and then it
        // falls to zero so that no share is computed.
        int envoyees = (j.NbEnAttente + j.NbAvisRendus) ?? 0;
        // Example: 3 pending and 7 rendered give 10 sent and 100 × 3 / 10 = 30, which is exactly
        // PartSansReponseElevee.
        decimal? part = envoyees > 0 ? 100m * j.NbEnAttente / envoyees : null;
        // This is a lifted comparison, so a null share is never high and an unknown total never
        // raises the warning.
        bool eleve = part >= PartSansReponseElevee;

        // The age phrase is appended straight after the full stop, and no separator is added here.
        var quand = GarreDex.Protocol.Presentation.TextesControleMedical.AncienneteEnAttente(j.PlusAncienneJours);
        string titre = eleve ? "Une demande sur deux reste sans réponse"
                             : "Des demandes attendent encore";
        // With a known share, the body cites the total sent and the percentage with one decimal.
        // Without a share, it cites only the pending count.
        string corps = part is { } p
            ? $"{GarreDex.Protocol.Presentation.Accord.Nom(j.NbEnAttente, "demande")} sur {envoyees} {SansAvis(j.NbEnAttente)}, " +
              $"soit {GarreDex.Protocol.Presentation.Formats.Nombre(p, 1)} %.{quand}"
            : $"{GarreDex.Protocol.Presentation.Accord.Nom(j.NbEnAttente, "demande")} {SansAvis(j.NbEnAttente)}.{quand}";

        // The advice switches to relaunching once the oldest request is 90 days old or more. A
        // null or younger age keeps the suspense wording. The style key follows the share, not the
        // age.
        return new Conclusion(
            titre,
            corps,
            j.PlusAncienneJours is { } a && a >= JoursSansReponseAnormal
                ? "Au-delà de trois mois, un avis n'arrive plus tout seul. Ces dossiers " +
                  "se relancent auprès du contrôle médical, référence en main."
                : "Tant qu'un avis n'est pas rendu, l'ordonnance reste en suspens : ni payée, ni refusée.",
            eleve ? "M3Avertissement"
                  : "M3OnSurfaceVariant",
            "attente");
    }

    /// <summary>
    /// La part la plus chère d'une ordonnance : ce que la caisse retire à la fin.
    /// </summary>
    /// <remarks>
    /// Valorisée au prix <b>public</b> : sur une facture coupée, CHIFA laisse la part
    /// caisse à zéro.
    /// </remarks>
    public static Conclusion? Coupe(JournalCm j)
    {
        if (j.ValeurRefuseeTotale <= 0m)
        {
            return null;
        }

        // Example: opinions with 2, 0 and 1 refused lines give avisTouches 2 and lignes 3.
        int avisTouches = j.Avis.Count(a => a.NbLignesRefusees > 0);
        int lignes = j.Avis.Sum(a => a.NbLignesRefusees);

        // A positive refused value with no opinion carrying a refused line still gives no
        // sentence.
        if (avisTouches == 0)
        {
            return null;
        }

        // The amount is in rounded dinars. The participle agrees with the line count, and each
        // noun agrees with its own count.
        return new Conclusion(
            "Ce que le contrôle médical a coupé",
            $"{GarreDex.Protocol.Presentation.Formats.DinarsRonds(j.ValeurRefuseeTotale)} sur " +
            $"{GarreDex.Protocol.Presentation.Accord.Nom(lignes, "ligne")}, " +
            $"{GarreDex.Protocol.Presentation.Accord.Mot(lignes, "répartie")} sur " +
            $"{GarreDex.Protocol.Presentation.Accord.Nom(avisTouches, "ordonnance")}. " +
            "Valorisé au prix public : sur une facture coupée, CHIFA laisse la part caisse à zéro.",
            "Le détail d'un avis dit QUELLE ligne a été refusée, et de combien de boîtes. " +
            "C'est là qu'on voit si le motif se répète d'un patient à l'autre.",
            "M3Error",
            "controle-medical");
    }

    /// <summary>
    /// Assurés priés de se rendre au contrôle avant tout règlement.
    /// </summary>
    public static Conclusion? Convocations(JournalCm j)
    {
        // Exact, case-sensitive match on the decision text.
        int convoques = j.Avis.Count(a => a.Decision == "Convocation");
        if (convoques == 0)
        {
            return null;
        }

        int total = j.Avis.Count;
        // total is at least convoques here, so the zero branch is only a guard. Example: 2 summonses
        // among 8 opinions give 25 %.
        decimal part = total > 0 ? 100m * convoques / total : 0m;

        return new Conclusion(
            convoques == 1 ? "Un assuré est convoqué" : $"{convoques} assurés sont convoqués",
            $"{GarreDex.Protocol.Presentation.Formats.Nombre(part, 1)} % des avis rendus sont une convocation : " +
            "la caisse demande à voir l'assuré avant de décider.",
            "Tant qu'il ne s'y rend pas, l'ordonnance reste bloquée et vous avez déjà " +
            "avancé l'argent. Un coup de téléphone suffit souvent — le numéro se saisit " +
            "sur la fiche du patient.",
            "M3Avertissement",
            "fidelite");
    }

    /// <summary>
    /// Assurés dont les ordonnances reviennent régulièrement devant le contrôle :
    /// trois passages chacun, ou plus. Ce n'est plus un incident, c'est une habitude
    /// du comptoir — et c'est précisément ce qu'un gabarit ne peut pas dire.
    /// </summary>
    public static Conclusion? Habitues(JournalCm j)
    {
        // Un avis à bénéficiaire inconnu n'identifie personne : on ne le compte sous aucun patient.
        var parBeneficiaire = j.Avis
            .Where(a => !string.IsNullOrWhiteSpace(a.NumAssure))
            .GroupBy(a => BeneficiaireChifa.Cle(a.NumAssure, a.RangAd), StringComparer.Ordinal)
            .Select(g => g.Count())
            .ToList();

        // parBeneficiaire holds one visit count per beneficiary key (insured number and rank,
        // compared ordinally). Only keys reaching PassagesHabitue count as regulars.
        int habitues = parBeneficiaire.Count(n => n >= PassagesHabitue);
        if (habitues == 0)
        {
            return null;
        }

        // Max cannot fail here, because habitues > 0 means the list is not empty.
        int pire = parBeneficiaire.Max();
        string detail = habitues == 1
            ? "Un patient a vu son ordonnance partir au contrôle médical "
            : $"{habitues} patients ont vu leur ordonnance partir au contrôle médical ";
        detail += $"{PassagesHabitue} fois ou plus";
        // The worst count is named only when it is above the threshold. Counts 1, 3 and 5 end with
        // ", et l'un d'eux 5 fois."; counts 3 and 3 end with a plain full stop.
        detail += pire > PassagesHabitue ? $", et l'un d'eux {pire} fois." : ".";

        return new Conclusion(
            "Certains patients y passent systématiquement",
            detail,
            "Pour ceux-là, le passage au contrôle est la règle, pas l'exception : annoncez-leur le délai " +
            "dès le comptoir plutôt que de le leur apprendre après.",
            "M3Primary",
            "renouvellements");
    }

    /// <summary>
    /// Singular verb for exactly one request, plural for any other count.
    /// </summary>
    private static string SansAvis(int combien)
        => combien == 1 ? "n'a pas reçu d'avis" : "n'ont pas reçu d'avis";
}
