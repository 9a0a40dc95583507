/*
 * Picks out what is notable about one FactureChifa. Construire tries a dominant line first, then a
 * missing surcharge, and keeps each non-null result in that order. Both checks stay silent on
 * invoices with fewer than two lines or with a caisse share under CentimeUtile. A single-line or
 * unreimbursed invoice therefore yields an empty list.
 */
namespace GarreDex.Protocol;

/// <summary>
/// Ce qu'une facture a de remarquable, énoncé sous forme de phrases.
/// </summary>
public static class SyntheseFacture
{
    /// <summary>En dessous, le centime d'une facture de référence n'est pas une ligne qu'on a envie de citer.</summary>
    public const decimal CentimeUtile = 0.01m;

    /// <summary>Part au-delà de laquelle une ligne n'est plus une ligne parmi d'autres, mais la facture.</summary>
    public const decimal PartDominante = 50m;

    /// <summary>Ordonnées ; une synthèse vide est une liste vide, pas <c>null</c>.</summary>
    public static IReadOnlyList<Conclusion> Construire(FactureChifa? facture)
    {
        var r = new List<Conclusion>();
        if (facture is null)
        {
            return r;
        }

        var dominante = LaLigneQuiPese(facture);
        if (dominante is not null)
        {
            r.Add(dominante);
        }

        var jamais = AucuneMajoration(facture);
        if (jamais is not null)
        {
            r.Add(jamais);
        }

        return r;
    }

    /// <summary>Une ligne que la CNAS paie presque seule : c'est elle qui fait rembourser l'ordonnance.</summary>
    public static Conclusion? LaLigneQuiPese(FactureChifa facture)
    {
        if (facture is null)
        {
            return null;
        }
        if (facture.Lignes.Count < 2)
        {
            return null;
        }
        decimal total = facture.Lignes.Sum(l => l.PartCaisse);
        // A total under one centime ends here, which also rules out dividing by zero below.
        if (total < CentimeUtile)
        {
            return null;
        }
        // This is the line with the largest PartCaisse; on a tie, the stable sort keeps the
        // earlier line.
        var chere = facture.Lignes.OrderByDescending(l => l.PartCaisse).First();
        if (chere.PartCaisse < CentimeUtile)
        {
            return null;
        }

        // Example: lines of 600, 300 and 100 give a total of 1000, and 600 / 1000 × 100 = 60,
        // which is above PartDominante. A share of exactly 50 also counts.
        decimal part = chere.PartCaisse / total * 100m;
        if (part < PartDominante)
        {
            return null;
        }

        return new Conclusion(
            "Une ligne porte cette ordonnance",
            $"{chere.Designation} fait {Part(part)} de ce que la caisse doit ici — " +
            $"{GarreDex.Protocol.Presentation.Formats.Dinars(chere.PartCaisse)} sur {GarreDex.Protocol.Presentation.Formats.Dinars(total)}, " +
            $"pour {facture.Lignes.Count} lignes.",
            "Si cette ordonnance est rejetée, c'est elle qui coûte. Son code et sa " +
            "quantité méritent un second regard.",
            "M3Avertissement",
            "ordonnances");
    }

    /// <summary>Une ordonnance à plusieurs lignes qui n'a porté aucune majoration.</summary>
    /// <remarks>
    /// Silence à une seule ligne, et quand rien n'a été remboursé du tout.
    /// </remarks>
    public static Conclusion? AucuneMajoration(FactureChifa facture)
    {
        if (facture is null)
        {
            return null;
        }
        if (facture.Lignes.Count < 2)
        {
            return null;
        }
        // A surcharge of a centime or more means the invoice did carry one.
        if (facture.Majoration >= CentimeUtile)
        {
            return null;
        }
        // This test uses the invoice's own PartCaisse, while the body cites facture.Du as the
        // amount.
        if (facture.PartCaisse < CentimeUtile)
        {
            return null;
        }

        return new Conclusion(
            "Cette ordonnance n'a porté aucune majoration",
            $"Ses {facture.Lignes.Count} lignes valent {GarreDex.Protocol.Presentation.Formats.Dinars(facture.Du)} pour " +
            "la caisse, et pas un dinar de majoration.",
            "La majoration tombe dès qu'une ligne dépasse son tarif de référence, ou " +
            "n'en a pas. Le catalogue de l'app donne le tarif de référence de chaque " +
            "code CNAS : c'est là qu'on le vérifie, avant de servir.",
            "M3Avertissement",
            "paiement");
    }

    /// <summary>
    /// Percentage with one decimal, followed by a space and the percent sign.
    /// </summary>
    private static string Part(decimal pourcent)
        => GarreDex.Protocol.Presentation.Formats.Nombre(pourcent, 1) + " %";
}
