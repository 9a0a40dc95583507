/*
 * Reads a beneficiary's entitlement from PostgreSQL. One query picks, for the given insured number
 * and rank, the coverage record with the latest end-of-entitlement date, and turns its dates and
 * birth date into values relative to the served day. A second query then flags the insured as a
 * struck-off mutual member. The nested types hold per-prescriber tallies, renewal sheets and
 * reported shortages.
 */
using Npgsql;
using GarreDex.Protocol;

namespace GarreDex.Agent;

public sealed partial class LecteurChifa
{
    public sealed record RuptureSignalee(string CodeMedic, DateTime? SignaleLe);

    private sealed class GroupePrescripteur
    {
        public int Ordonnances { get; set; }
        public int Patients { get; set; }
        public decimal Servi { get; set; }
        /// <summary>
        /// Ordinal comparison keeps strings that differ only by case or culture as separate
        /// entries.
        /// </summary>
        public HashSet<string> Frappes { get; } = new HashSet<string>(StringComparer.Ordinal);
    }

    private sealed class FicheRenouvellement
    {
        public FicheRenouvellement(string nss, string rang, string nom, string prenom)
        {
            Nss = nss;
            Rang = rang;
            Nom = nom;
            Prenom = prenom;
            // The list starts empty and is never null; each entry pairs a product with its renewal
            // state.
            Lignes = new List<(ProduitRenouvellement, EtatRenouvellement)>();
        }

        public string Nss { get; }
        public string Rang { get; }
        public string Nom { get; }
        public string Prenom { get; }
        public decimal Valeur { get; set; }
        public List<(ProduitRenouvellement, EtatRenouvellement)> Lignes { get; }
    }

    /// <summary>Droits d'un assuré évalués au jour servi : attestation la plus aboutie du rang
    /// — la fin de droit prime — et mutualiste radié signalé à part.</summary>
    /// <param name="aujourdhui">Jour de présence en officine.</param>
    private static async Task<DroitsBeneficiaire?> LireDroitsAsync(NpgsqlConnection connexion, string nss, string rang, CancellationToken jeton, DateOnly aujourdhui)
    {
        // PostgreSQL puts nulls first in a descending sort, so "nulls last" makes a dated record
        // win over an undated one; limit 1 keeps only that record. With no matching row, droits
        // stays null and the struck-off check is skipped.
        await using var cmd = new NpgsqlCommand(
            "select date_fin_droit, mc, rejet, sexe, date_fin_mut, code_mut, taux, date_nais\n" +
            "  from attestation_mc\n" +
            " where num_assure = @n and rang_ad = @r\n" +
            " order by date_fin_droit desc nulls last\n" +
            " limit 1", connexion);
        cmd.Parameters.AddWithValue("n", nss);
        cmd.Parameters.AddWithValue("r", rang);
        DroitsBeneficiaire? droits = null;
        await using (var reader = await cmd.ExecuteReaderAsync(jeton).ConfigureAwait(false))
            if (await reader.ReadAsync(jeton).ConfigureAwait(false))
            {
                var finSurveillee = DatesChifa.ReelleJour(DateOuNull(reader, 0));
                var naissance = AgeBeneficiaire.Lire(Texte(reader, 7), aujourdhui);
                // Days left are the end date's day number minus today's: an end on 10 March read
                // on 1 March gives 9, and a past end gives a negative count. A null end date gives
                // null days, and null mc or rejet columns read as false.
                droits = new DroitsBeneficiaire(
                    finSurveillee,
                    finSurveillee.HasValue ? finSurveillee.Value.DayNumber - aujourdhui.DayNumber : null,
                    !reader.IsDBNull(1) && reader.GetBoolean(1),
                    !reader.IsDBNull(2) && reader.GetBoolean(2),
                    Texte(reader, 3),
                    DatesChifa.ReelleJour(DateOuNull(reader, 4)), // date_fin_mut
                    Texte(reader, 5), // code_mut
                    false, // mutualiste signalé radié : alimenté plus bas
                    Entier(reader, 6), // taux
                    AgeBeneficiaire.Texte(naissance, aujourdhui),
                    AgeBeneficiaire.AnsAuMoins(naissance, aujourdhui));
            }
        // The check matches on insured number alone, whatever the rank. Any row found sets the
        // flag on a copy made with "with".
        if (droits is not null)
            await using (var verif = new NpgsqlCommand(
                "select 1 from mutualiste_radie where num_assure = @n limit 1", connexion))
            {
                verif.Parameters.AddWithValue("n", nss);
                if (await verif.ExecuteScalarAsync(jeton).ConfigureAwait(false) is not null)
                    droits = droits with { MutualisteRadie = true };
            }
        return droits;
    }
}
