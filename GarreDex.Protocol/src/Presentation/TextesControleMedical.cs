/*
 * Produces labels, colour keys and summary phrases for medical-review decisions and their lines.
 * Decision strings are parsed into DecisionCm with Enum.TryParse; anything that fails to parse
 * becomes Inconnue and takes the neutral colour. The label itself comes from
 * DecisionControleMedical.Libelle. Quantities print with at most two decimals, and nouns agree
 * through Accord.
 */
namespace GarreDex.Protocol.Presentation;

/// <summary>
/// Textes et couleurs des avis du contrôle médical.
/// </summary>
public static class TextesControleMedical
{
    public static string Libelle(string? decision)
    {
        return DecisionControleMedical.Libelle(Decision(decision));
    }

    public static string CleCouleur(string? decision)
    {
        // A summons shares the warning colour with partial acceptance.
        return Decision(decision) switch
        {
            DecisionCm.Accord => ClesCouleurs.Bon,
            DecisionCm.AccordPartiel => ClesCouleurs.Avertissement,
            DecisionCm.Rejet => ClesCouleurs.Grave,
            DecisionCm.Convocation => ClesCouleurs.Avertissement,
            _ => ClesCouleurs.Neutre,
        };
    }

    /// <summary>
    /// Le nombre de médicaments refusés et leur valeur au prix public ; rien si
    /// aucun ne l'est.
    /// </summary>
    public static string? Consequence(AvisCmResume avis)
    {
        ArgumentNullException.ThrowIfNull(avis);

        if (avis.NbLignesRefusees <= 0)
            return null;

        // The noun and the participle agree with the same count: 1 gives "1 médicament refusé", 3
        // gives "3 médicaments refusés".
        var refuses = $"{avis.NbLignesRefusees} {Accord.Mot(avis.NbLignesRefusees, "médicament")} {Accord.Mot(avis.NbLignesRefusees, "refusé")}";
        if (avis.ValeurRefusee > 0m)
            return refuses + " · " + Formats.Dinars(avis.ValeurRefusee) + " au prix public";

        return refuses;
    }

    /// <summary>
    /// Ce qui permet de retrouver l'avis : sa date, l'assuré et la référence.
    /// </summary>
    public static string Repere(AvisCmResume avis)
    {
        ArgumentNullException.ThrowIfNull(avis);

        var reperes = new List<string>();

        // The review date is preferred; the invoice date appears only when the review date is
        // absent. The rank is joined to the insured number with a hyphen, and an empty result
        // gives the fixed fallback text.
        if (avis.DateCm is DateOnly dateCm)
            reperes.Add("décision du " + Formats.Jour(dateCm));
        else if (avis.DateFact is DateOnly dateFact)
            reperes.Add("facturée le " + Formats.Jour(dateFact));

        if (avis.NumAssure is { Length: > 0 } numAssure)
            reperes.Add(avis.RangAd is { Length: > 0 } rang ? numAssure + "-" + rang : numAssure);

        if (avis.RefCm is { Length: > 0 } refCm)
            reperes.Add("réf. " + refCm);

        return reperes.Count > 0 ? string.Join(" · ", reperes) : "Sans repère exploitable";
    }

    /// <summary>
    /// La phrase sur l'ancienneté de la plus vieille demande en attente ; vide si elle est inconnue.
    /// </summary>
    public static string AncienneteEnAttente(int? jours)
    {
        if (jours is not int nbJours)
            return string.Empty;

        // Zero or negative days both read as sent today. The leading space lets the phrase follow
        // another sentence directly.
        if (nbJours <= 0)
            return " La plus ancienne a été envoyée aujourd'hui.";

        return " La plus ancienne attend depuis " + Significations.Duree(nbJours) + ".";
    }

    public static TexteColore EtatLigne(LigneAvisCm ligne, string? decisionFacture)
    {
        ArgumentNullException.ThrowIfNull(ligne);

        if (ligne.EstRefusee)
        {
            // A partial refusal leaves quantity over. Example: Qte 3 and QteRefusee 1 give "1
            // refusée sur 3". The decimal Accord.Mot keeps quantities below 2 singular.
            if (ligne.Qte - ligne.QteRefusee > 0m)
                return new TexteColore($"{Quantite(ligne.QteRefusee)} {Accord.Mot(ligne.QteRefusee, "refusée")} sur {Quantite(ligne.Qte)} — {Formats.Dinars(ligne.ValeurRefusee)} au prix public", ClesCouleurs.Grave);

            return new TexteColore("Refusé en entier — " + Formats.Dinars(ligne.ValeurRefusee) + " au prix public", ClesCouleurs.Grave);
        }

        var decision = Decision(decisionFacture);
        // For a line that was not refused, the accepted quantity is shown only when the invoice
        // decision is full or partial acceptance and that quantity is positive. Otherwise the
        // served quantity is shown in neutral.
        var accordee = decision is DecisionCm.Accord or DecisionCm.AccordPartiel;

        if (accordee && ligne.QteAccordee > 0m)
            return new TexteColore(Quantite(ligne.QteAccordee) + " " + Accord.Mot(ligne.QteAccordee, "accordée"), ClesCouleurs.Bon);

        return new TexteColore(Quantite(ligne.Qte) + " " + Accord.Mot(ligne.Qte, "servie"), ClesCouleurs.Neutre);
    }

    private static DecisionCm Decision(string? decision)
    {
        // Enum.TryParse is case-sensitive here, and null fails to parse, so both map to Inconnue.
        // A numeric string parses to its value and falls to the neutral default.
        return Enum.TryParse<DecisionCm>(decision, out var resultat) ? resultat : DecisionCm.Inconnue;
    }

    private static string Quantite(decimal qte)
    {
        // "0.##" drops trailing zeros: 3.00 prints as 3, and 2.50 as 2.5 with the culture's
        // decimal separator.
        return qte.ToString("0.##", Formats.Fr);
    }
}
