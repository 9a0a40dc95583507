/*
 * Compares the invoices the pharmacy expects for one CNAS slip with the payments read from that
 * slip, matching on invoice numbers stripped of leading zeros rather than on amounts. Rapprocher
 * has three outcomes. Without a published line journal, every invoice is reported as untracked.
 * When payments exist but none matches an expected number, correlation is reported as failed.
 * Otherwise each expected invoice missing from the payments is marked rejected. Payments sharing a
 * normalized number are summed first, and every result carries the expected and majoration totals.
 */
namespace GarreDex.Protocol;

/// <summary>Ce qu'on attend de la CNAS pour une facture (données locales).</summary>
/// <remarks>
/// <paramref name="Attendu"/> est le net Assurance : ce que le POSTE réclame à la CNAS
/// (hors part porteur et tiers payant), pas le prix public des médicaments.
/// <para>
/// <paramref name="Fae"/> est l'ajustement centime du net Assurance, compté avec la
/// majoration de la facture.
/// </para>
/// </remarks>
public sealed record FactureAttendue(string NumFact, DateOnly? DateFact, decimal Attendu, decimal Majoration, decimal Fae = 0);

/// <summary>Montant encaissé sur une facture (XLSR).</summary>
public sealed record PaiementCnas(string NumFact, decimal Encaisse);

/// <summary>
/// Rapproche un bordereau CNAS (XLSR, facture par facture) avec ce qu'on attend (SIU,
/// par ordonnance) pour distinguer les factures payées des factures rejetées — et
/// nommer les secondes.
/// </summary>
/// <remarks>
/// Le rapprochement ne se fait <b>pas sur les montants</b> : le <c>MtAPayeChifa</c> du
/// XLSR est un net modifiable librement par le centre. On joint sur le numéro de
/// facture, et on mesure l'absence de paiement par l'<b>existence</b> : une facture
/// rejetée n'a pas de paiement dans le bordereau CNAS.
/// </remarks>
public static class RapprochementBordereau
{
    /// <summary>Numéro de facture débarrassé de ses zéros de bourrage.</summary>
    /// <remarks>
    /// La CNAS bourre certains numéros : le bordereau porte <c>0000005364</c> là où
    /// l'officine a gardé <c>5364</c>. Comparer tel quel ferait passer pour rejetées des
    /// factures payées ; la comparaison canonique (sans zéros de tête), appliquée de part
    /// et d'autre, supprime le faux.
    /// </remarks>
    public static string Normaliser(string numFact)
    {
        // A null number becomes an empty string, which the payment loop skips. For example, "
        // 0005364 " gives "5364".
        var brut = (numFact ?? string.Empty).Trim();
        // Un numéro tout en zéros reste lui-même plutôt que de devenir vide.
        var sansZeros = brut.TrimStart('0');
        // "0000" gives "0000" rather than "", so an all-zero number still has a non-empty key.
        return sansZeros.Length > 0 ? sansZeros : brut;
    }

    /// <summary>
    /// Rapproche les factures attendues d'un bordereau avec les paiements relevés dans
    /// son fichier XLSR.
    /// </summary>
    /// <param name="numBord">Numéro du bordereau rapproché (XLSR).</param>
    /// <param name="attendues">Factures de ce bordereau, calculées par le poste.</param>
    /// <param name="paiements">Paiements relevés dans le XLSR de ce même bordereau.</param>
    /// <param name="journalPublie">
    /// VRAI si le XLSR porte son journal de lignes : c'est lui qui permet de dire quelle
    /// facture n'a pas été payée. FAUX pour un fichier publié sous un autre en-tête :
    /// on ne sait alors rien de précis — ni les factures payées, ni les rejets —, et on
    /// le dit plutôt que de les attribuer toutes à la CNAS.
    /// </param>
    /// <param name="note">Message explicatif à exposer tel quel (déjà formulé par le poste).</param>
    /// <param name="datePaiement">
    /// Date de paiement indiquée par le bordereau, quand celui-ci la porte.
    /// </param>
    public static RejetsBordereau Rapprocher(string numBord, IReadOnlyList<FactureAttendue> attendues, IReadOnlyList<PaiementCnas> paiements, bool journalPublie, string? note = null, DateOnly? datePaiement = null)
    {
        ArgumentNullException.ThrowIfNull(attendues);
        ArgumentNullException.ThrowIfNull(paiements);

        // Both totals cover every expected invoice whatever its outcome; each invoice adds its Fae
        // cent adjustment to its Majoration, for example 12.50 + 0.03.
        var totalAttendu = attendues.Sum(f => f.Attendu);
        var totalMajoration = attendues.Sum(f => f.Majoration + f.Fae);

        // Without the journal, nothing can be called paid or rejected. Each line gets a null
        // payment and Rejetee false, the paid count and amounts are 0, the rejected list is empty,
        // and the caller's note is passed through.
        if (!journalPublie)
        {
            // Newest invoices come first; undated lines sort last, because a null DateOnly?
            // compares below any date.
            var lignesNonSuivies = attendues
                .Select(f => new LigneBordereau(f.NumFact, f.DateFact, f.Attendu, f.Majoration + f.Fae, null, false, f.Fae))
                .OrderByDescending(l => l.DateFact)
                .ToList();
            return new RejetsBordereau(numBord, false, attendues.Count, 0, totalAttendu, 0m, 0m, [], note, totalMajoration, lignesNonSuivies, datePaiement, 0m);
        }

        // Paiements relevés, indexés sur le numéro de facture (normalisé). Un numéro
        // peut apparaître deux fois (facture rectifiée) : on additionne.
        var payes = new Dictionary<string, decimal>(StringComparer.Ordinal);
        foreach (var p in paiements)
        {
            var cle = Normaliser(p.NumFact);
            // Payment lines with a blank number cannot be matched to anything, so they are left
            // out of both the index and the paid total.
            if (cle.Length == 0)
            {
                continue;
            }

            // Example: "0005364" for 120.00 and "5364" for -20.00 both fall under "5364", giving
            // 100.00.
            payes[cle] = payes.GetValueOrDefault(cle) + p.Encaisse;
        }

        // Garde-fou : aucun numéro de facture du bordereau n'a pu être mis en regard
        // des prescriptions du poste, alors que la CNAS a bien versé des montants — on
        // ne peut pas en déduire un rejet de cet assureur ; la note le signale.
        if (attendues.Count(f => payes.ContainsKey(Normaliser(f.NumFact))) == 0 && payes.Count > 0 && attendues.Count > 0)
        {
            // Aucun paiement ne correspond ; on garde quand même la liste des factures
            // attendues — non rejetées, puisque corrélées sur rien — pour ne pas perdre
            // la visibilité ligne par ligne sur ce bordereau.
            var lignesSansCorrespondance = attendues
                .Select(f => new LigneBordereau(f.NumFact, f.DateFact, f.Attendu, f.Majoration + f.Fae, null, false, f.Fae))
                .OrderByDescending(l => l.DateFact)
                .ToList();
            // Reached only when there is at least one payment and one expected invoice, yet no
            // expected number matches. The correlation is not complete, so the result says so as
            // an unpublished journal does; no line is marked rejected, the paid total is still
            // reported, and a fixed message replaces the caller's note. If there are no payments
            // at all, this branch is skipped and every invoice ends up rejected below.
            return new RejetsBordereau(
                numBord,
                JournalPublie: false,
                attendues.Count,
                0,
                totalAttendu,
                payes.Values.Sum(),
                0m,
                [],
                Note: "La CNAS a payé ce bordereau, mais aucun de ses numéros de facture ne correspond à ceux du poste : le détail par ordonnance n'est pas fiable ici.",
                totalMajoration,
                lignesSansCorrespondance,
                datePaiement,
                0m);
        }

        // Les rejetées d'abord, puis par montant attendu décroissant. Ce tri est
        // purement cosmétique — le compteur et la liste des factures rejetées sont
        // ensuite dérivés des mêmes lignes, donc ils ne peuvent pas diverger l'un de
        // l'autre.
        var lignesTriees = attendues
            .Select(f =>
            {
                // When the number is not found, encaisse stays 0, so a rejected line carries 0 as
                // its payment rather than the null of the untracked branches.
                var trouve = payes.TryGetValue(Normaliser(f.NumFact), out var encaisse);
                return new LigneBordereau(f.NumFact, f.DateFact, f.Attendu, f.Majoration + f.Fae, encaisse, !trouve, f.Fae);
            })
            .OrderByDescending(l => l.Rejetee)
            .ThenByDescending(l => l.Attendu)
            .ToList();

        // The rejected subset keeps the sorted order, so the rejected numbers and the rejected
        // amount come from exactly the lines shown.
        var lignes = lignesTriees.Where(l => l.Rejetee).ToList();
        var rejetesParNumero = lignes.Select(l => Normaliser(l.NumFact)).ToHashSet(StringComparer.Ordinal);
        // Adds up only the Fae of invoices whose normalized number is not rejected; their
        // Majoration is left out. Two expected invoices sharing a normalized number share one
        // fate.
        var majorationNonRejetee = attendues.Where(f => !rejetesParNumero.Contains(Normaliser(f.NumFact))).Sum(f => f.Fae);
        // The caller's note wins. Otherwise, a non-empty slip with no rejections gets a fixed "all
        // paid" message, and an empty slip gets null. The paid count is the number of lines minus
        // the rejected ones.
        return new RejetsBordereau(
            numBord,
            JournalPublie: true,
            attendues.Count,
            lignesTriees.Count - lignes.Count,
            totalAttendu,
            payes.Values.Sum(),
            lignes.Sum(l => l.Attendu),
            lignes.Select(l => l.NumFact).ToList(),
            note ?? (lignes.Count == 0 && attendues.Count > 0 ? "Toutes les factures de ce bordereau ont été payées." : null),
            totalMajoration,
            lignesTriees,
            datePaiement,
            majorationNonRejetee);
    }
}
