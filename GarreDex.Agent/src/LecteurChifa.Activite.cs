/*
 * Builds the pharmacy activity report from the dispensing database with read-only queries over one
 * connection. It produces the top fifteen medicines and top ten specialities, each ranked by count
 * and by amount, the twelve most recent months, and store measures. ActiviteAsync runs its three
 * queries in turn, closing each reader before the next command. It then hands the still-open
 * connection to MesuresAsync, which runs four more queries and turns the raw sums into ratios.
 * Every ranking is computed in SQL with row_number and split in memory into two separately ordered
 * lists.
 */
using System.Linq;
using Npgsql;
using GarreDex.Protocol;

namespace GarreDex.Agent;

/// <summary>
/// Lecture du logiciel Chifa — tables <c>facture</c> (délivrance) et
/// <c>detail_fact</c> (lignes de médicaments), PostgreSQL, strictement en lecture.
/// La liaison au médicament se fait sur <c>detail_fact.num_enr</c> → <c>medicament.num_enr</c>.
/// </summary>
public sealed partial class LecteurChifa
{
    /// <inheritdoc />
    public async Task<Activite> ActiviteAsync(CancellationToken jeton)
    {
        // The connection is disposed only when the block ends, so the MesuresAsync call in the
        // return statement must stay inside it; Npgsql also allows a single open reader per
        // connection, which is why each reader is closed before the next command.
        var connexion = await connexions.OuvrirAsync(jeton).ConfigureAwait(false);
        await using (connexion)
        {
            var medicaments = new List<LigneActivite>();
            var medicamentsParMontant = new List<LigneActivite>();
            long toutDelivrances = 0;
            decimal toutMontant = 0;
            // Returns the union of both top-15 rankings, at most 30 rows and fewer when a medicine
            // ranks in both; tout_nb and tout_mont are the same on every row because their windows
            // span all groups.
            await using (var commande = new NpgsqlCommand(
                @"select * from (
  select d.num_enr, count(*) nb, coalesce(sum(d.mont), 0) mont,
         max(m.nom_com) nom, max(m.dosage) dosage, max(m.unite) unite,
         max(m.conditionnement) cond, max(fo.libelle_court) forme,
         row_number() over (order by count(*) desc) rn_nb,
         row_number() over (order by coalesce(sum(d.mont), 0) desc) rn_mt,
         -- Les totaux sur TOUT le catalogue servi, pour dire quelle PART du tout
         -- représentent les quinze premiers. Même passe, aucune requête de plus.
         sum(count(*)) over () tout_nb,
         sum(coalesce(sum(d.mont), 0)) over () tout_mont
    from detail_fact d
    left join medicament m on m.num_enr = d.num_enr
    left join forme fo on fo.code_forme = m.code_forme
   group by d.num_enr
) t
 where rn_nb <= 15 or rn_mt <= 15
 order by rn_nb",
                connexion))
            await using (var lecteur = await commande.ExecuteReaderAsync(jeton).ConfigureAwait(false))
            {
                // Each row keeps both ranks so that one read fills the two lists; for example, a
                // medicine ranked 3rd by count and 40th by amount goes into medicaments only.
                var toutes = new List<(LigneActivite ligne, long rgNb, long rgMt)>();
                while (await lecteur.ReadAsync(jeton).ConfigureAwait(false))
                {
                    // Columns are passed as name (3), dosage (4), unit (5), form (7), then
                    // packaging (6), which is not the select order.
                    var nomMed = MedicamentChifa.Composer(
                        Texte(lecteur, 3), Texte(lecteur, 4), Texte(lecteur, 5), Texte(lecteur, 7), Texte(lecteur, 6));

                    toutes.Add((new LigneActivite(
                        nomMed.Length > 0 ? nomMed : "Médicament inconnu du catalogue",
                        Texte(lecteur, 0),
                        (int)lecteur.GetInt64(1),
                        lecteur.GetDecimal(2)),
                        lecteur.GetInt64(8),
                        lecteur.GetInt64(9)));
                    // Overwritten on each row with the same value; with no rows, both totals stay
                    // at zero.
                    toutDelivrances = lecteur.GetInt64(10);
                    toutMontant = lecteur.GetDecimal(11);
                }
                // row_number gives unique ranks, so each list holds at most 15 entries; ties on
                // count or amount are ordered arbitrarily by PostgreSQL.
                medicaments.AddRange(toutes.Where(t => t.rgNb <= 15).OrderBy(t => t.rgNb).Select(t => t.ligne));
                medicamentsParMontant.AddRange(toutes.Where(t => t.rgMt <= 15).OrderBy(t => t.rgMt).Select(t => t.ligne));
            }

            // Les spécialités : la même règle, le montant étant la part caisse,
            // la majoration et la majoration FAE.
            var specialites = new List<LigneActivite>();
            var specialitesParMontant = new List<LigneActivite>();
            await using (var commande = new NpgsqlCommand(
                @"select * from (
  select f.code_sp, max(s.libelle) libelle, count(*) nb,
         coalesce(sum(f.mont_off), 0) + coalesce(sum(f.mont_maj), 0)
           + coalesce(sum(f.mont_maj_fae), 0) mont,
         row_number() over (order by count(*) desc) rn_nb,
         row_number() over (
           order by coalesce(sum(f.mont_off), 0) + coalesce(sum(f.mont_maj), 0)
                    + coalesce(sum(f.mont_maj_fae), 0) desc) rn_mt
    from facture f
    left join specialite s on s.code_sp = f.code_sp
   group by f.code_sp
) t
 where rn_nb <= 10 or rn_mt <= 10
 order by rn_nb",
                connexion))
            await using (var lecteur = await commande.ExecuteReaderAsync(jeton).ConfigureAwait(false))
            {
                var toutes = new List<(LigneActivite ligne, long rgNb, long rgMt)>();
                while (await lecteur.ReadAsync(jeton).ConfigureAwait(false))
                {
                    // When the label is null, falls back to "Spécialité" followed by the code, or
                    // by "?" when the code is null too.
                    toutes.Add((
                        new LigneActivite(Texte(lecteur, 1) ?? "Spécialité " + (Texte(lecteur, 0) ?? "?"), Texte(lecteur, 0), (int)lecteur.GetInt64(2), lecteur.GetDecimal(3)),
                        lecteur.GetInt64(4),
                        lecteur.GetInt64(5)));
                }
                // Same split as for medicines, with a cut at ten instead of fifteen.
                specialites.AddRange(toutes.Where(t => t.rgNb <= 10).OrderBy(t => t.rgNb).Select(t => t.ligne));
                specialitesParMontant.AddRange(toutes.Where(t => t.rgMt <= 10).OrderBy(t => t.rgMt).Select(t => t.ligne));
            }

            // Les douze derniers mois ayant eu au moins une délivrance, du plus
            // récent au plus ancien.
            var mois = new List<LigneActivite>();
            // 'YYYY-MM' strings sort in calendar order, so descending order with limit 12 keeps
            // the latest months; undated invoices come last, so their row takes no real month's
            // slot; months without invoices are absent, so the twelve rows can span more than a
            // year.
            await using (var commande = new NpgsqlCommand(
                @"select to_char(date_fact, 'YYYY-MM') m, count(*),
       coalesce(sum(mont_off), 0) + coalesce(sum(mont_maj), 0)
         + coalesce(sum(mont_maj_fae), 0)
  from facture
 group by 1
 order by 1 desc nulls last
 limit 12",
                connexion))
            await using (var lecteur = await commande.ExecuteReaderAsync(jeton).ConfigureAwait(false))
            {
                while (await lecteur.ReadAsync(jeton).ConfigureAwait(false))
                {
                    mois.Add(new LigneActivite(
                        Texte(lecteur, 0) ?? "?",
                        null,
                        (int)lecteur.GetInt64(1),
                        lecteur.GetDecimal(2)));
                }
            }

            // The measures are awaited last, while the connection is still open.
            return new Activite(medicaments, specialites, mois, DateTimeOffset.Now, medicamentsParMontant, specialitesParMontant, toutDelivrances, toutMontant,
                await MesuresAsync(connexion, jeton).ConfigureAwait(false));
        }
    }

    /// <summary>
    /// Les mesures de l'officine, en quatre requêtes de lecture seule.
    /// </summary>
    private static async Task<MesuresOfficine> MesuresAsync(NpgsqlConnection connexion, CancellationToken jeton)
    {
        // Every measure starts at zero and depuis at null, so an empty database yields a report of
        // zeros rather than an error.
        DateOnly? depuis = null;
        int produits = 0, patients = 0, patientsUneFois = 0, factures = 0, lignes = 0, chroniques = 0;
        decimal top20 = 0, top100 = 0, totalServi = 0, fideles = 0, totalPatients = 0, partCaisse = 0, majoration = 0, fae = 0;
        var parJour = new List<LigneActivite>();

        // La concentration : une agrégation par produit, puis une fenêtre sur les
        // totaux.
        await using (var cmd = new NpgsqlCommand(
            @"with p as (select d.num_enr, sum(d.mont) m from detail_fact d group by d.num_enr),
     r as (select m, row_number() over (order by m desc) rang,
                  sum(m) over () total, count(*) over () n from p)
select max(n),
       sum(case when rang <= 20 then m else 0 end),
       sum(case when rang <= 100 then m else 0 end),
       max(total)
  from r", connexion))
        await using (var lecteur = await cmd.ExecuteReaderAsync(jeton).ConfigureAwait(false))
        {
            // The aggregate always returns one row; max(n) is null only when detail_fact is empty,
            // which leaves every concentration value at zero.
            if (await lecteur.ReadAsync(jeton).ConfigureAwait(false) && !lecteur.IsDBNull(0))
            {
                produits = Convert.ToInt32(lecteur.GetValue(0));
                var c20 = lecteur.IsDBNull(1) ? 0 : lecteur.GetDecimal(1);
                var c100 = lecteur.IsDBNull(2) ? 0 : lecteur.GetDecimal(2);
                totalServi = lecteur.IsDBNull(3) ? 0 : lecteur.GetDecimal(3);
                if (totalServi > 0)
                {
                    // Shares of the grand total totalServi, in percent: with totalServi = 1000 and
                    // c20 = 600, top20 is 60; with fewer than 20 products, c20 equals totalServi.
                    top20 = 100m * c20 / totalServi;
                    top100 = 100m * c100 / totalServi;
                }
            }
        }

        // La fidélité, en visites : les factures distinctes d'un patient (assuré et
        // rang d'ayant droit), le nombre des patients venus une fois, et la part du
        // montant des dix % de patients les plus assidus.
        await using (var cmd = new NpgsqlCommand(
            @"select v.n, v.m
  from (select f.num_assure, f.rang_ad, count(*) n,
               sum(coalesce(f.mont_off, 0) + coalesce(f.mont_as, 0)) m
          from (select distinct num_assure, rang_ad, num_fact,
                       mont_off, mont_as from facture) f
         group by f.num_assure, f.rang_ad) v
 order by v.n desc, v.m desc", connexion))
        await using (var lecteur = await cmd.ExecuteReaderAsync(jeton).ConfigureAwait(false))
        {
            // Rows arrive by visit count descending, then by amount, so the head of this list
            // holds the most frequent patients.
            var venues = new List<decimal>();
            while (await lecteur.ReadAsync(jeton).ConfigureAwait(false))
            {
                patients++;
                // A patient with exactly one distinct invoice counts as a one-time visitor.
                if (Convert.ToInt32(lecteur.GetValue(0)) == 1)
                {
                    patientsUneFois++;
                }
                var m = lecteur.IsDBNull(1) ? 0 : lecteur.GetDecimal(1);
                venues.Add(m);
                totalPatients += m;
            }
            // An integer tenth with a floor of one: 25 patients give 2 and 5 patients give 1; with
            // no patients the list is empty and fideles stays 0.
            var part = Math.Max(1, patients / 10);
            fideles = venues.Take(part).Sum();
        }

        // Four scalar subqueries in one round trip; the third counts each invoice once if at least
        // one of its lines has duree_trait at or above the parameter, however many such lines it
        // has.
        await using (var cmd = new NpgsqlCommand(
            @"select (select count(*) from facture),
       (select count(*) from detail_fact),
       (select count(*) from (select distinct num_fact from detail_fact
                               where duree_trait >= @chronique) x),
       (select min(date_fact) from facture)", connexion))
        {
            cmd.Parameters.AddWithValue("chronique", 60);
            await using var lecteur = await cmd.ExecuteReaderAsync(jeton).ConfigureAwait(false);
            if (await lecteur.ReadAsync(jeton).ConfigureAwait(false))
            {
                // count returns bigint, which Convert narrows to int.
                factures = Convert.ToInt32(lecteur.GetValue(0));
                lignes = Convert.ToInt32(lecteur.GetValue(1));
                chroniques = Convert.ToInt32(lecteur.GetValue(2));
                if (!lecteur.IsDBNull(3))
                {
                    // depuis stays null when no invoice has a date.
                    depuis = DateOnly.FromDateTime(lecteur.GetDateTime(3));
                }
            }
        }

        // Le planning : les sept jours de la semaine.
        await using (var cmd = new NpgsqlCommand(
            @"select to_char(date_fact, 'ID'), count(*),
       sum(coalesce(mont_off, 0) + coalesce(mont_as, 0)),
       sum(coalesce(mont_off, 0)), sum(coalesce(mont_maj, 0)),
       sum(coalesce(mont_maj_fae, 0))
  from facture
 where date_fact is not null
 group by 1", connexion))
        await using (var lecteur = await cmd.ExecuteReaderAsync(jeton).ConfigureAwait(false))
        {
            // to_char(..., 'ID') : le jour ISO, de lundi=1 à dimanche=7.
            var parNumero = new Dictionary<int, (long nb, decimal montant)>();
            // Rows whose day label does not parse are skipped, both from the weekday table and
            // from the three totals.
            while (await lecteur.ReadAsync(jeton).ConfigureAwait(false))
            {
                if (int.TryParse(Texte(lecteur, 0), out var jour))
                {
                    parNumero[jour] = (lecteur.GetInt64(1), lecteur.IsDBNull(2) ? 0 : lecteur.GetDecimal(2));
                    // These totals add up across all weekdays, so they cover every dated invoice
                    // and feed the surcharge share computed after the loop.
                    partCaisse += lecteur.IsDBNull(3) ? 0 : lecteur.GetDecimal(3);
                    majoration += lecteur.IsDBNull(4) ? 0 : lecteur.GetDecimal(4);
                    fae += lecteur.IsDBNull(5) ? 0 : lecteur.GetDecimal(5);
                }
            }
            // Always emits seven rows, Monday first, since JoursSemaine is indexed by ISO day
            // minus one; a day with no invoice gets a zero count and amount.
            for (var j = 1; j <= 7; j++)
            {
                var (nb, montant) = parNumero.TryGetValue(j, out var v) ? v : (0L, 0m);
                parJour.Add(new LigneActivite(JoursSemaine[j - 1], null, (int)nb, montant));
            }
        }

        // Denominator of the surcharge share: with part caisse 800, majoration 150 and FAE 50, the
        // share is 150/1000 in percent, 15, and FAE appears only in the
        // denominator.
        var partTotale = partCaisse + majoration + fae;
        // Each ratio returns 0 when its denominator is zero; lines per invoice is a plain average
        // and is not scaled.
        return new MesuresOfficine(depuis, produits, top20, top100, patients,
            patients > 0 ? 100m * patientsUneFois / patients : 0,
            totalPatients > 0 ? 100m * fideles / totalPatients : 0,
            factures > 0 ? 100m * chroniques / factures : 0,
            factures > 0 ? (decimal)lignes / factures : 0,
            partTotale > 0 ? 100m * majoration / partTotale : 0,
            parJour);
    }
}
