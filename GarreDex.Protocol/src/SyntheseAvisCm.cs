/*
 * Reads one medical-control notice and derives counter findings, each from its own public method
 * that returns null when its case doesn't apply. Construire calls them in urgency order: a summons
 * of the insured, then a free-text reason that points at a line other than the refused ones, then
 * a request still waiting after AttenteQuiDure days. Today's date is passed in, so the result
 * depends on the notice and that date rather than on the clock. The reason check uses three steps
 * in turn: Normaliser strips accents and uppercases, Mots cuts the reason into useful words, and
 * LigneDesignee matches those words against the normalized line names.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Linq;

namespace GarreDex.Protocol;

/// <summary>
/// Les conclusions d'un avis du contrôle médical, lues par celui qui est au guichet.
/// </summary>
public static class SyntheseAvisCm
{
    // ────────────────────────────────────────────────────────────── seuils ──

    /// <summary>En dessous, un mot de motif librement saisi ne désigne rien.</summary>
    public const int LongueurMotUtile = 4;

    /// <summary>Depuis ce nombre de jours, un avis doit être là.</summary>
    public const int AttenteQuiDure = 90;

    /// <summary>Les conclusions de l'avis, de la plus urgente à la moins urgente.</summary>
    /// <param name="aujourdhui">Passé en argument pour rester pur : la grandeur
    /// du temps qu'il reste ne doit varier que par ce que dit l'avis.</param>
    public static IReadOnlyList<Conclusion> Construire(AvisCmDetail avis, DateOnly aujourdhui)
    {
        var conclusions = new List<Conclusion>();
        // A null notice gives an empty list, never null, so callers can enumerate the result
        // directly.
        if (avis is null) return conclusions;

        // L'ordre est celui de l'urgence, pas celui de l'écran.
        var qui = UneConvocationAttendLAssure(avis);
        if (qui is not null) conclusions.Add(qui);

        var motif = LeMotifNEstPasLeVerdict(avis);
        if (motif is not null) conclusions.Add(motif);

        // Convocation and Attente are distinct decision values, so the first and third findings
        // exclude each other; the reason finding can join either, giving at most two entries.
        var dort = CetteDemandeDort(avis, aujourdhui);
        if (dort is not null) conclusions.Add(dort);

        return conclusions;
    }

    /// <summary>L'avis n'est pas un refus, l'assuré y est attendu.</summary>
    public static Conclusion? UneConvocationAttendLAssure(AvisCmDetail avis)
    {
        var entete = avis?.Entete;
        if (entete is null) return null;
        // Any decision text other than the Convocation name yields no finding, including null or
        // an unknown word, which Decision maps to Inconnue.
        if (Decision(entete.Decision) != DecisionCm.Convocation) return null;

        // The patient is named by insured number, with the rank appended after a dash when
        // present: number 12345 and rank 02 give "L'assuré 12345-02 est convoqué". With no number
        // the sentence stays generic.
        var qui = string.IsNullOrEmpty(entete.NumAssure)
            ? "L'assuré est convoqué"
            : "L'assuré " + entete.NumAssure + (string.IsNullOrEmpty(entete.RangAd) ? string.Empty : "-" + entete.RangAd) + " est convoqué";

        return new Conclusion(
            "Ce n'est pas un refus : la caisse attend le patient",
            qui + " par le contrôle médical. Tant qu'il ne s'est pas présenté, la caisse ne tranche rien sur cette ordonnance et sa part y reste à zéro — alors que les boîtes, elles, sont déjà sorties.",
            "C'est au patient de se déplacer, et il ne le sait pas toujours : prévenez-le. Sa fiche se retrouve par son numéro d'assuré dans Patients, avec son téléphone si l'officine le connaît.",
            CleCouleur: "M3Avertissement", CleIcone: "appeler");
    }

    /// <summary>Le motif libre ne nomme pas le produit dont il parle.</summary>
    public static Conclusion? LeMotifNEstPasLeVerdict(AvisCmDetail avis)
    {
        var motif = avis?.Entete?.Motif;
        // An empty or missing reason, or a notice without lines, leaves nothing to compare.
        if (string.IsNullOrEmpty(motif)) return null;
        var lignes = avis!.Lignes;
        if (lignes is null || lignes.Count == 0) return null;

        // Une ligne nommée par le motif a la priorité, même approuvée : la
        // contradiction y est justement le sujet.
        var nommee = LigneDesignee(motif, lignes);
        // The method stays silent instead of guessing when the reason singles out no line, either
        // because no word matched or because words pointed at different lines.
        if (nommee is null) return null;

        var refusees = lignes.Where(l => l.EstRefusee).ToList();
        // If the named line is among the refused ones, the reason agrees with the verdict and
        // there is nothing to point out.
        if (refusees.Count > 0 && refusees.Contains(nommee)) return null;

        // With no refused line at all, the reason is only the subject of the query, so the finding
        // is informational and carries no advice.
        if (refusees.Count == 0)
        {
            return new Conclusion(
                "Le motif n'est pas un refus",
                $"« {motif.Trim()} » nomme {nommee.Designation} : c'est le médicament "
                + "sur lequel la caisse a été interrogée. Aucune ligne de cette ordonnance n'a été refusée.",
                null, CleCouleur: "M3OnSurfaceVariant", CleIcone: "controle-medical");
        }

        // One refused line is named on its own; several are listed comma-separated in list order.
        var qui = refusees.Count == 1
            ? "La ligne refusée est " + refusees[0].Designation
            : "Les lignes refusées sont : " + string.Join(", ", refusees.Select(l => l.Designation));

        return new Conclusion(
            "Le motif ne désigne pas la ligne coupée",
            $"« {motif.Trim()} » nomme {nommee.Designation}, qui n'a pas été refusé. {qui}.",
            "Le motif est du texte libre, écrit par le contrôle médical : il dit le sujet de sa question, pas sa décision. Ce sont les quantités refusées qui font foi, et elles sont sur les lignes ci-dessous.",
            CleCouleur: "M3Error", CleIcone: "controle-medical");
    }

    /// <summary>La demande est sans avis depuis assez longtemps.</summary>
    public static Conclusion? CetteDemandeDort(AvisCmDetail avis, DateOnly aujourdhui)
    {
        var entete = avis?.Entete;
        if (entete is null) return null;
        if (Decision(entete.Decision) != DecisionCm.Attente) return null;
        // A waiting request with no invoice date can't be aged, so it is skipped.
        if (entete.DateFact is not DateOnly envoi) return null;

        // DayNumber difference counts whole calendar days: sent 90 days before today gives 90,
        // which reaches AttenteQuiDure. A gap of 89 gives nothing, and so does a send date after
        // today, which makes the count negative.
        int jours = aujourdhui.DayNumber - envoi.DayNumber;
        if (jours < AttenteQuiDure) return null;

        // The advice quotes the notice reference when there is one; otherwise it tells the user to
        // quote the invoice number.
        return new Conclusion(
            "Cette demande attend depuis trop longtemps",
            $"Envoyée le {Presentation.Formats.Jour(envoi)}, soit il y a {Presentation.Significations.Duree(jours)}, et toujours sans avis.",
            "Au-delà de trois mois, un avis n'arrive plus tout seul. "
                + (string.IsNullOrEmpty(entete.RefCm)
                    ? "Cet avis n'a pas de référence : citez le numéro de facture."
                    : "Sa référence est " + entete.RefCm + "."),
            CleCouleur: "M3Avertissement", CleIcone: "attente");
    }

    /// <summary>La ligne que le motif désigne, si le motif la désigne.</summary>
    /// <remarks>
    /// Un mot qui tombe dans plus d'une ligne ne désigne rien ; si deux mots
    /// désignent deux lignes distinctes, le motif ne désigne rien — on préfère taire.
    /// </remarks>
    private static LigneAvisCm? LigneDesignee(string motif, IReadOnlyList<LigneAvisCm> lignes)
    {
        // Designations are normalized once, index-aligned with lignes, so each reason word is
        // compared against the same accent-free uppercase form.
        var normalisees = lignes.Select(l => Normaliser(l.Designation)).ToList();
        LigneAvisCm? trouvee = null;

        foreach (var mot in Mots(motif))
        {
            LigneAvisCm? designee = null;
            int nombre = 0;
            for (int i = 0; i < lignes.Count; i++)
            {
                // This is a substring test, so a reason word may sit inside a longer word of the
                // designation: AMOX matches AMOXICILLINE.
                if (!normalisees[i].Contains(mot, StringComparison.Ordinal)) continue;
                designee = lignes[i];
                nombre++;
            }
            // A word found in no line, or in two or more, neither names nor vetoes anything and is
            // skipped.
            if (nombre != 1) continue; // aucune ligne, ou plusieurs
            // Two words that each single out a different line make the reason ambiguous, so the
            // whole search gives up. For example, "AMOXICILLINE et PARACETAMOL" returns null when
            // each word matches its own line.
            if (trouvee is not null && !ReferenceEquals(trouvee, designee)) return null;
            trouvee = designee;
        }
        return trouvee;
    }

    /// <summary>Les mots du motif assez longs pour désigner un produit, hors mots neutres.</summary>
    private static IEnumerable<string> Mots(string motif)
    {
        var courant = new StringBuilder();
        // Any non-letter ends a word, digits included: "AMOXICILLINE500MG" yields AMOXICILLINE,
        // and MG is dropped as too short.
        foreach (char c in Normaliser(motif) + " ") // l'espace final vide le dernier mot
        {
            if (char.IsLetter(c)) { courant.Append(c); continue; }
            string mot = courant.ToString();
            courant.Clear();
            // Words are yielded lazily in reason order, and a repeated word comes out again, which
            // LigneDesignee tolerates because the same word finds the same line. The neutral-word
            // lookup works because the word is already normalized.
            if (mot.Length >= LongueurMotUtile && !MotsNeutres.Contains(mot)) yield return mot;
        }
    }

    /// <summary>Les mots qui ont la longueur d'un mot juste mais ne désignent
    /// rien : le langage du motif, pas un produit.</summary>
    private static readonly HashSet<string> MotsNeutres = new(StringComparer.Ordinal)
    {
        "POUR", "DANS", "AVEC", "SANS", "COMP", "COMPRIME", "COMPRIMES",
        "GELULE", "GELULES", "SOLUTION", "INJECTABLE", "PELLI", "SECABLE",
        "FLACON", "SACHET", "SIROP", "DOSAGE", "BOITE", "AMPOULE", "AMPOULES",
        "CREME", "POMMADE", "COLLYRE", "SUPPOSITOIRE",
    };

    /// <summary>Sans accent, en majuscules : « réservé » écrit des deux façons
    /// doit s'écrire pareil dans les deux.</summary>
    private static string Normaliser(string texte)
    {
        // Null and empty both map to empty, so a line without a designation never matches, since
        // every yielded word has at least four letters.
        if (string.IsNullOrEmpty(texte)) return string.Empty;
        // FormD splits an accented letter into its base letter plus a combining mark, so é becomes
        // e followed by an acute mark; the loop then drops the marks, turning "réservé" into
        // "RESERVE".
        string decompose = texte.Normalize(NormalizationForm.FormD);
        var propre = new StringBuilder(decompose.Length);
        foreach (char c in decompose)
        {
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c)
                == System.Globalization.UnicodeCategory.NonSpacingMark) continue;
            propre.Append(char.ToUpperInvariant(c)); // avant FormC, pas après
        }
        return propre.ToString().Normalize(NormalizationForm.FormC);
    }

    /// <summary>
    /// Parsing matches enum member names case-sensitively; a null or unrecognized decision string
    /// becomes Inconnue instead of throwing.
    /// </summary>
    private static DecisionCm Decision(string? decision)
        => Enum.TryParse<DecisionCm>(decision, out var d) ? d : DecisionCm.Inconnue;
}
