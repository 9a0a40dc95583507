/*
 * Turns a CreancesResume into ordered sentences about money the CNAS owes. Construire runs five
 * checks: slips awaiting a reply, proven amount owed, unpaid slips over a year old, rejection
 * rate, and slips from another fund. It keeps each non-null result in that order. The checks read
 * the summary and its Bordereaux list independently and share no state. A null summary gives an
 * empty list, but the checks themselves do not guard against null.
 */
using GarreDex.Protocol.Presentation;

namespace GarreDex.Protocol;

/// <summary>La créance de la CNAS, énoncée sous forme de phrases.</summary>
public static class SyntheseCreances
{
    /// <summary>Âge à partir duquel un bordereau impayé devient un dossier à ouvrir.</summary>
    public const int JoursTresVieux = 365;

    /// <summary>
    /// Part du rejet au-delà de laquelle l'outil signale — il n'interprète jamais,
    /// il signale si la part est assez nette pour tenir.
    /// </summary>
    public const decimal RejetNotable = 1m;

    /// <summary>
    /// Nombre de mois d'activité habituelle à partir duquel le dû pèse lourd.
    /// </summary>
    public const decimal MoisQuiPese = 3m;

    /// <summary>Ordonnées ; un bloc neutre n'existe que s'il a quelque chose à dire.</summary>
    public static IReadOnlyList<Conclusion> Construire(
        CreancesResume? creances)
    {
        var r = new List<Conclusion>();
        if (creances is null)
        {
            return r;
        }

        // Incertitude d'abord : avant elle, un chiffre ne se lit pas.
        var incertitude = Incertitude(creances);
        if (incertitude is not null)
        {
            r.Add(incertitude);
        }

        var poids = Poids(creances);
        if (poids is not null)
        {
            r.Add(poids);
        }

        var ancien = Anciennete(creances);
        if (ancien is not null)
        {
            r.Add(ancien);
        }

        var rejets = Rejets(creances);
        if (rejets is not null)
        {
            r.Add(rejets);
        }

        var horsChamp = HorsChamp(creances);
        if (horsChamp is not null)
        {
            r.Add(horsChamp);
        }

        return r;
    }

    /// <summary>La part du portefeuille que l'outil ne peut pas encore nommer.</summary>
    /// <remarks>
    /// Un bordereau sans réponse ne dit pas « 0 payé » : il n'est juste pas encore
    /// examiné. Le total affiché est donc un plancher, pas un montant.
    /// </remarks>
    public static Conclusion? Incertitude(CreancesResume c)
    {
        // Only slips still awaiting a reply trigger this check.
        if (c.EnAttenteDeReponse <= 0)
        {
            return null;
        }

        // The amount clause is added only when the awaited total is positive; otherwise the
        // sentence closes on a plain full stop.
        string detail = c.TotalEnAttente > 0m
            ? ", pour " + Formats.DinarsRonds(c.TotalEnAttente) + " attendus."
            : ".";

        return new Conclusion(
            "Ce total est un plancher, pas un montant",
            $"{Accord.Nom(c.EnAttenteDeReponse, "bordereau", "bordereaux")} " +
            $"{Accord.Mot(c.EnAttenteDeReponse, "n'a", "n'ont")} pas encore été " +
            $"{Accord.Mot(c.EnAttenteDeReponse, "soumis")} à la CNAS" +
            detail,
            "Le dû prouvé ne compte que les bordereaux dont la caisse a répondu. " +
            "L'app les interroge par paquets : revenez sur cet écran dans quelques minutes.",
            "M3OnSurfaceVariant",
            "attente");
    }

    /// <summary>Le dû prouvé, et ce qu'il pèse en mois d'activité.</summary>
    /// <remarks>
    /// Pas de phrase de « poids » sans moyenne mensuelle (<c>MoisTypique</c>).
    /// </remarks>
    public static Conclusion? Poids(CreancesResume c)
    {
        if (c.TotalDu <= 0m)
        {
            return null;
        }

        // Months equivalent is owed divided by a typical month, computed only when MoisTypique is
        // set and positive. Example: 900 000 owed over 250 000 a month gives 3.6, which reaches
        // MoisQuiPese.
        decimal? moisEquivalents = c.MoisTypique is > 0m ? c.TotalDu / c.MoisTypique.Value : null;
        // With no typical month, this lifted comparison is false. The body then ends without the
        // months clause, and the advice is null.
        bool pese = moisEquivalents >= MoisQuiPese;

        return new Conclusion(
            pese ? $"La CNAS vous doit plusieurs mois d'activité" : "Ce que la CNAS vous doit",
            Formats.DinarsRonds(c.TotalDu) + " que la caisse confirme ne pas avoir payés" +
            (moisEquivalents is { } m
                ? $", soit environ {Formats.Nombre(m, 1)} mois de votre activité CNAS habituelle."
                : "."),
            pese
                ? "C'est de la trésorerie qui dort. Les bordereaux les plus anciens se réclament nommément, numéro par numéro — l'écran en donne la liste et l'âge."
                : null,
            pese ? "M3Avertissement" : "M3Primary",
            "du");
    }

    /// <summary>Des impayés vieillis au-delà de l'année — les traîner, c'est s'y résigner.</summary>
    public static Conclusion? Anciennete(CreancesResume c)
    {
        // Keeps slips at least 365 days old that have a positive amount owed and the exact verdict
        // "NonPaye". A null age fails the pattern and is left out.
        var anciens = c.Bordereaux
            .Where(b => b.AgeJours is >= JoursTresVieux && b.Du > 0m && b.Verdict == "NonPaye")
            .ToList();
        if (anciens.Count == 0)
        {
            return null;
        }

        // The amount in the body is the sum over these old slips only.
        decimal montant = anciens.Sum(b => b.Du);
        // Le plus ancien se cite nommément : un dossier s'ouvre par son numéro, pas par un total.
        var plusVieux = anciens.OrderByDescending(b => b.AgeJours).First();

        string titre = anciens.Count == 1
            ? "Un bordereau impayé dépasse un an"
            : $"{anciens.Count} bordereaux impayés dépassent un an";

        // plusVieux.AgeJours is never null after the filter, so the ?? 0 is not reached. On equal
        // ages, the stable sort cites the earlier slip in list order.
        return new Conclusion(
            titre,
            $"{Formats.DinarsRonds(montant)} que la caisse confirme ne pas avoir payés " +
            $"sont portés par des bordereaux de plus de {JoursTresVieux} jours. Le plus " +
            $"ancien, le n° {plusVieux.NumBord}, attend depuis {Significations.Duree(plusVieux.AgeJours ?? 0)}.",
            "Ceux-là ne se régularisent plus d'eux-mêmes. Prenez-les un par un avec " +
            "leur numéro : c'est la seule façon d'obtenir une réponse de la caisse.",
            "M3Error",
            "anciennete");
    }

    /// <summary>L'écart entre ce qui a été demandé et ce qui a été payé.</summary>
    public static Conclusion? Rejets(CreancesResume c)
    {
        // The base is the slips that received some payment; slips with MontantPaye null or zero
        // are not counted here.
        var reglees = c.Bordereaux.Where(b => b.MontantPaye is > 0m).ToList();
        if (reglees.Count == 0)
        {
            return null;
        }

        decimal demande = reglees.Sum(b => b.Du);
        // A missing Rejet counts as zero.
        decimal rejetee = reglees.Sum(b => b.Rejet ?? 0m);
        // If either sum is zero or below, there is no sentence, which also keeps the division
        // below from dividing by zero.
        if (rejetee <= 0m || demande <= 0m)
        {
            return null;
        }

        // Example: 3 000 rejected over 200 000 asked gives 1.5 %, at or above RejetNotable. That
        // brings the warning title, advice and style. Under 1 %, the title calls rejections
        // marginal and the advice is null.
        decimal part = 100m * rejetee / demande;
        bool notable = part >= RejetNotable;

        return new Conclusion(
            notable ? "Une part de ce que vous facturez ne revient pas" : "Vos rejets restent marginaux",
            $"Sur {Accord.Nom(reglees.Count, "bordereau", "bordereaux")} {Accord.Mot(reglees.Count, "réglé")}, la CNAS a payé " +
            $"{Formats.DinarsRonds(rejetee)} de moins que l'attendu, soit " +
            $"{Formats.Nombre(part, 1)} % de ce qui lui était facturé.",
            notable
                ? "Un rejet a toujours une cause nommable : droits expirés, liste périmée, renouvellement anticipé. Ouvrez un bordereau pour voir quelles ordonnances n'ont pas été payées."
                : null,
            notable ? "M3Avertissement" : "M3Primary",
            "paiement");
    }

    /// <summary>Ce qui vient d'une autre caisse, dit comme tel.</summary>
    public static Conclusion? HorsChamp(CreancesResume c)
    {
        // Slips outside CNAS tracking trigger this check. Their amount clause appears only when
        // their total is positive, and the verb agrees with the slip count.
        if (c.HorsChampCnas <= 0)
        {
            return null;
        }

        return new Conclusion(
            "La CASNOS ne répond pas au suivi de la CNAS",
            $"{Accord.Nom(c.HorsChampCnas, "bordereau", "bordereaux")} CASNOS" +
            (c.TotalHorsChampCnas > 0m ? $", pour {Formats.DinarsRonds(c.TotalHorsChampCnas)}," : string.Empty) +
            $" {(c.HorsChampCnas == 1 ? "sort du suivi en ligne : la caisse interrogée ici ne le connaît pas." : "sortent du suivi en ligne : la caisse interrogée ici ne les connaît pas.")}",
            "Leur règlement se vérifie sur les relevés de la CASNOS, pas ici. Ils ne " +
            "sont comptés ni dans le dû prouvé, ni dans les rejets.",
            "M3OnSurfaceVariant",
            "generique");
    }
}
