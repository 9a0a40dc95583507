/*
 * Fills the gaps in a monthly activity series whose rows are labelled "yyyy-MM", so that months
 * without invoices appear as zero rows. Each label becomes a month rank (year × 12 + month − 1).
 * The ranks are walked newest first, from the later of the newest row and the current month down
 * to the oldest row. Every missing rank gets a zero row, and the output stops at maximum rows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace GarreDex.Protocol;

/// <summary>
/// La courbe du graphique du portail : un mois sans aucune facture reste
/// à sa place, en creux, au lieu de disparaître.
/// </summary>
/// <remarks>
/// L'agrégation GROUP BY ne ramène que les mois qui ont des factures : une
/// pharmacie qui avait grossi et qui est retombée à zéro le mois d'après
/// se retrouve alors à <i>deux</i> points seulement, reliés par un segment
/// — graphiquement indiscernable d'un mois faible. On ajoute les mois
/// manquants à zéro, du plus récent, jusqu'au mois en cours, au plus ancien.
/// </remarks>
public static class SerieMensuelle
{
    public const int MoisAffiches = 12;

    public static IReadOnlyList<LigneActivite> Combler(
        IReadOnlyList<LigneActivite> mois, DateOnly aujourdhui, int maximum = MoisAffiches)
    {
        // Null or empty input is returned as it is, with null turned into an empty array.
        if (mois is null || mois.Count <= 0)
            return mois ?? Array.Empty<LigneActivite>();

        var parRang = new Dictionary<int, LigneActivite>();
        foreach (var ligne in mois)
        {
            if (Rang(ligne.Libelle) is not { } rang)
                return mois; // libellé inattendu : on ne touche à rien.
            // When a label repeats, the last row seen is kept.
            parRang[rang] = ligne;
        }

        var plusAncien = parRang.Keys.Min();
        var plusRecent = Math.Max(parRang.Keys.Max(),
            Rang(aujourdhui.Year, aujourdhui.Month));

        var affiches = new List<LigneActivite>();
        // Rows for 2024-01 and 2024-04, with today in 2024-05, give ranks 24292 down to 24288:
        // May, March and February as filler rows, April and January as read. When the span is
        // longer than maximum, the oldest months are dropped.
        for (int rang = plusRecent; rang >= plusAncien && affiches.Count < maximum; rang--)
            affiches.Add(parRang.TryGetValue(rang, out var reel)
                ? reel
                : new LigneActivite(Libelle(rang), null, 0, 0m));

        return affiches;
    }

    private static int Rang(int annee, int mois) => annee * 12 + (mois - 1);

    /// <summary><c>null</c> pour un libellé qui n'est pas 'YYYY-MM' — <see cref="Combler"/>.</summary>
    private static int? Rang(string libelle)
        => DateTime.TryParseExact(libelle, "yyyy-MM", CultureInfo.InvariantCulture, DateTimeStyles.None,
            out var d) ? Rang(d.Year, d.Month) : null;

    /// <summary>
    /// Reverses Rang: 24290 / 12 = 2024 and 24290 % 12 + 1 = 3, which gives "2024-03".
    /// </summary>
    private static string Libelle(int rang)
        => $"{rang / 12:D4}-{rang % 12 + 1:D2}";
}
