/*
 * Reads the CHIFA billing database without writing to it. Each public method opens its own
 * connection from the injected provider, runs one or a few parameterised queries in sequence on
 * it, and maps the rows into protocol records. The helpers Texte, Entier and DateOuNull turn
 * database nulls into C# nulls and trim text. The methods share no state between calls apart from
 * the injected provider. DiagnosticLisible turns a read failure into a message meant for the user.
 */
using System.Text;
using Microsoft.Extensions.Logging;
using Npgsql;
using NpgsqlTypes;
using GarreDex.Protocol;

namespace GarreDex.Agent;

/// <summary>
/// Lecture seule de la base CHIFA.
/// </summary>
public sealed partial class LecteurChifa(IConnexionsChifa connexions, ILogger<LecteurChifa> journal)
{
    private const string ColonnesMedicament =
        "m.num_enr, m.nom_com, m.dosage, m.unite, m.conditionnement, fo.libelle_court,\n" +
        "m.nom_dci, m.tarif_ref, m.taux, m.remboursable, m.tableau, m.generic";
    /// <summary>Plafond des lignes d'une recherche.</summary>
    public const int MaxResultatsRecherche = 40;
    /// <summary>Plafond des lignes d'historique.</summary>
    public const int MaxLignesHistorique = 200;
    private const int PlafondRenouvellements = 100;
    /// <summary>Plafond des prescripteurs.</summary>
    public const int PlafondPrescripteurs = 40;

    /// <summary>
    /// Chaque colonne manquante de la base, dans l'ordre du contrat.
    /// </summary>
    public async Task<IReadOnlyList<string>> VerifierSchemaAsync(CancellationToken jeton)
    {
        // For each table, either one "(table absente)" entry or one entry per missing column is
        // added, so the result follows the order of SchemaAttendu and then of its column arrays.
        List<string> manquantes = [];
        await using NpgsqlConnection connexion = await connexions.OuvrirAsync(jeton).ConfigureAwait(false);
        // SchemaAttendu pairs each table name with its expected columns; one information_schema
        // query runs per table, all on the same connection.
        foreach ((string table, string[] colonnes) in SchemaAttendu)
        {
            await using NpgsqlCommand commande = new(
                "select column_name from information_schema.columns " +
                "where table_schema = 'public' and table_name = @t", connexion);
            // The schema is fixed to public, so a table that exists only in another schema is
            // reported as absent.
            commande.Parameters.AddWithValue("t", table);

            // Case-insensitive, so an expected name matches a stored column whatever its case.
            HashSet<string> presentes = new(StringComparer.OrdinalIgnoreCase);
            // The reader is disposed at the end of each iteration, before the next command runs on
            // the same connection; Npgsql refuses a new command while a reader is still open.
            await using NpgsqlDataReader lecteur = await commande.ExecuteReaderAsync(jeton).ConfigureAwait(false);
            while (await lecteur.ReadAsync(jeton).ConfigureAwait(false))
                presentes.Add(lecteur.GetString(0));

            // No rows at all means the table itself is missing, so it is reported once instead of
            // once per expected column.
            if (presentes.Count == 0)
            {
                manquantes.Add(table + " (table absente)");
                continue;
            }
            foreach (string colonne in colonnes)
                if (!presentes.Contains(colonne))
                    manquantes.Add(table + "." + colonne);
        }
        return manquantes;
    }

    /// <summary>Les factures d'un jour : nombre, montants et dernière facture saisie.</summary>
    public async Task<ResumeJour> ResumeJourAsync(DateOnly jour, CancellationToken jeton)
    {
        // Half-open range: debut is midnight of jour and fin is the next midnight, so an invoice
        // stamped exactly at the next midnight belongs to the next day.
        DateTime debut = jour.ToDateTime(TimeOnly.MinValue);
        DateTime fin = debut.AddDays(1);
        await using NpgsqlConnection connexion = await connexions.OuvrirAsync(jeton).ConfigureAwait(false);
        await using NpgsqlCommand commande = new(
            "select count(*), coalesce(sum(mont_off), 0), coalesce(sum(mont_as), 0), max(date_fact)\n" +
            "  from facture\n" +
            " where date_fact >= @debut and date_fact < @fin", connexion);
        commande.Parameters.Add("debut", NpgsqlDbType.Timestamp).Value = debut;
        commande.Parameters.Add("fin", NpgsqlDbType.Timestamp).Value = fin;

        int nb = 0;
        decimal partCaisse = 0m;
        decimal ticket = 0m;
        DateTime? derniere = null;
        // The braces close this reader before the second command reuses the connection.
        await using (NpgsqlDataReader lecteur = await commande.ExecuteReaderAsync(jeton).ConfigureAwait(false))
        {
            if (await lecteur.ReadAsync(jeton).ConfigureAwait(false))
            {
                // count(*) is bigint, hence GetInt64 and the cast. The coalesce calls make both
                // sums 0 on a day with no invoices, but max(date_fact) is then NULL, hence
                // DateOuNull.
                nb = (int)lecteur.GetInt64(0);
                partCaisse = lecteur.GetDecimal(1);
                ticket = lecteur.GetDecimal(2);
                derniere = DateOuNull(lecteur, 3);
            }
        }

        string? numDerniere = null;
        // Looks up the invoice at the latest timestamp; if several share it, the highest num_fact
        // in the column's sort order is taken.
        if (nb > 0 && derniere.HasValue)
        {
            await using NpgsqlCommand derniereCommande = new(
                "select num_fact from facture where date_fact = @d order by num_fact desc limit 1", connexion);
            derniereCommande.Parameters.Add("d", NpgsqlDbType.Timestamp).Value = derniere.Value;
            // The as-cast gives null when no row or a database null comes back, and the number
            // then stays null.
            numDerniere = await derniereCommande.ExecuteScalarAsync(jeton).ConfigureAwait(false) as string;
        }

        return new ResumeJour(jour, nb, partCaisse, ticket, numDerniere?.Trim(), DatesChifa.Reelle(derniere));
    }

    /// <summary>Les factures d'un mois, avec le total du mois précédent en regard.</summary>
    public async Task<ResumeMois> ResumeMoisAsync(int annee, int mois, CancellationToken jeton)
    {
        // The constructor throws ArgumentOutOfRangeException for a month outside 1..12. For mois =
        // 1, debutPrecedent is December of the previous year.
        DateTime debut = new(annee, mois, 1);
        DateTime fin = debut.AddMonths(1);
        DateTime debutPrecedent = debut.AddMonths(-1);
        await using NpgsqlConnection connexion = await connexions.OuvrirAsync(jeton).ConfigureAwait(false);
        // The subquery gives the previous month as one total of mont_off, mont_maj and
        // mont_maj_fae, while the current month returns each sum separately.
        await using NpgsqlCommand commande = new(
            "select count(*), coalesce(sum(mont_off), 0), coalesce(sum(mont_as), 0),\n" +
            "       coalesce(sum(mont_maj), 0), coalesce(sum(mont_maj_fae), 0),\n" +
            "       (select coalesce(sum(mont_off), 0) + coalesce(sum(mont_maj), 0)\n" +
            "                 + coalesce(sum(mont_maj_fae), 0)\n" +
            "          from facture\n" +
            "         where date_fact >= @precedent and date_fact < @debut)\n" +
            "  from facture\n" +
            " where date_fact >= @debut and date_fact < @fin", connexion);
        commande.Parameters.Add("debut", NpgsqlDbType.Timestamp).Value = debut;
        commande.Parameters.Add("fin", NpgsqlDbType.Timestamp).Value = fin;
        commande.Parameters.Add("precedent", NpgsqlDbType.Timestamp).Value = debutPrecedent;

        await using NpgsqlDataReader lecteur = await commande.ExecuteReaderAsync(jeton).ConfigureAwait(false);
        // An aggregate without group by always returns one row, so this zero result is only a
        // guard.
        if (!await lecteur.ReadAsync(jeton).ConfigureAwait(false))
            return new ResumeMois(annee, mois, 0, 0m, 0m, 0m, 0m, 0m);

        // Columns are passed in order: count, mont_off, mont_as, mont_maj, mont_maj_fae, then the
        // previous month's total.
        return new ResumeMois(annee, mois, (int)lecteur.GetInt64(0), lecteur.GetDecimal(1),
            lecteur.GetDecimal(2), lecteur.GetDecimal(3), lecteur.GetDecimal(4), lecteur.GetDecimal(5));
    }

    private static EtatPoste Indisponible(string diagnostic, DateOnly aujourdhui) =>
        new(false, diagnostic, null, null, null, null, null, null, null,
            FraicheurListes.Descripteurs
                .Select(d => FraicheurListes.Evaluer(d, null, aujourdhui))
                .ToList(),
            DateTimeOffset.Now);

    /// <summary>
    /// Le message d'un échec de lecture, tel qu'il peut être montré tel quel à l'utilisateur.
    /// </summary>
    private static string DiagnosticLisible(Exception e)
    {
        // Tested first so that an authentication refusal takes priority over the Postgres messages
        // below.
        if (RefusAuthentification.Est(e))
            return "Ce poste n'est pas encore relié à votre compte. Sur le poste, ouvrez la page GarreDex et connectez-vous.";

        // Any Postgres error other than a missing database gets the same message as an unreachable
        // server.
        if (e is PostgresException pg)
            // 3D000 = invalid_catalog_name : base absente.
            return pg.SqlState == "3D000"
                ? "La base CHIFA_OFFICINE est introuvable sur ce serveur."
                : "Le serveur CHIFA ne répond pas. Le poste est peut-être éteint.";

        // PostgresException derives from NpgsqlException, so it has to be handled above, before
        // this case catches it.
        switch (e)
        {
            case NpgsqlException:
            case TimeoutException:
                return "Le serveur CHIFA ne répond pas. Le poste est peut-être éteint.";
            // The message of an InvalidOperationException is passed to the user unchanged. Every
            // other exception gets the generic text below.
            case InvalidOperationException externe:
                return externe.Message;
        }
        return "La base CHIFA est injoignable.";
    }

    /// <summary>
    /// La version du SGBD réduite à ce qui précède la première virgule, par exemple
    /// « PostgreSQL 8.4.5 ».
    /// </summary>
    private static string? AbregerVersionPg(string? complet)
    {
        if (string.IsNullOrWhiteSpace(complet))
            return null;
        // virgule > 0 also covers a string that starts with a comma: the whole string is then kept
        // and only trimmed, as it is when there is no comma.
        int virgule = complet.IndexOf(',');
        return (virgule > 0 ? complet[..virgule] : complet).Trim();
    }

    /// <summary>
    /// Trim removes padding from fixed-width text columns. GetString throws if the column is not
    /// text.
    /// </summary>
    private static string? Texte(System.Data.IDataRecord ligne, int i)
        => ligne.IsDBNull(i) ? null : ligne.GetString(i).Trim();

    /// <summary>
    /// Convert.ToInt32 accepts any numeric column type and throws OverflowException for a value
    /// outside the int range.
    /// </summary>
    private static int? Entier(System.Data.IDataRecord ligne, int i)
        => ligne.IsDBNull(i) ? null : Convert.ToInt32(ligne.GetValue(i));

    private static DateTime? DateOuNull(System.Data.IDataRecord ligne, int i)
        => ligne.IsDBNull(i) ? null : ligne.GetDateTime(i);

    public async Task<BordereauxResume> BordereauxAsync(DateOnly aujourdhui, CancellationToken jeton)
    {
        await using NpgsqlConnection connexion = await connexions.OuvrirAsync(jeton).ConfigureAwait(false);

        // sum over an empty bordereau table is NULL rather than 0, hence the IsDBNull checks
        // below.
        int ouverts = 0;
        int sansVirement = 0;
        // The stacked using statements dispose the command and the reader together at the end of
        // the block, freeing the connection for the next query.
        await using (NpgsqlCommand c = new(
            "select sum(case when etat = 'O' then 1 else 0 end)," +
            "       sum(case when etat = 'C' and (mont_vir is null or mont_vir = 0) then 1 else 0 end)" +
            "  from bordereau", connexion))
        await using (NpgsqlDataReader l = await c.ExecuteReaderAsync(jeton).ConfigureAwait(false))
        {
            if (await l.ReadAsync(jeton).ConfigureAwait(false))
            {
                ouverts = l.IsDBNull(0) ? 0 : (int)l.GetInt64(0);
                sansVirement = l.IsDBNull(1) ? 0 : (int)l.GetInt64(1);
            }
        }

        decimal montantSansVirement = 0m;
        // The inner join means a batch without invoices adds nothing. coalesce makes the sum 0
        // when no batch matches, and the ?? guards a null scalar.
        await using (NpgsqlCommand c = new(
            "select coalesce(sum(f.mont_off), 0) + coalesce(sum(f.mont_maj), 0)" +
            "     + coalesce(sum(f.mont_maj_fae), 0)" +
            "  from facture f" +
            "  join bordereau b on b.num_bord = f.num_bord" +
            " where b.etat = 'C' and (b.mont_vir is null or b.mont_vir = 0)", connexion))
            montantSansVirement = Convert.ToDecimal(await c.ExecuteScalarAsync(jeton).ConfigureAwait(false) ?? 0m);

        // Les dix plus anciens, les dates de clôture crédibles en tête de liste.
        List<BordereauLigne> plusAnciens = [];
        // The left join keeps batches without invoices, with a total of 0. The first sort key puts
        // null closure dates and dates before PlancherCredible after the rest. The remaining rows
        // are ordered by oldest closure, then by num_bord, and only ten are kept.
        await using (NpgsqlCommand c = new(
            "select b.num_bord, b.etat, coalesce(b.mont_vir, 0), b.date_cloture," +
            "       coalesce(sum(f.mont_off), 0) + coalesce(sum(f.mont_maj), 0)" +
            "         + coalesce(sum(f.mont_maj_fae), 0)" +
            "  from bordereau b" +
            "  left join facture f on f.num_bord = b.num_bord" +
            " where b.etat = 'C' and (b.mont_vir is null or b.mont_vir = 0)" +
            " group by b.num_bord, b.etat, b.mont_vir, b.date_cloture" +
            " order by case when b.date_cloture is null or b.date_cloture < @plancher then 1 else 0 end," +
            "          b.date_cloture asc, b.num_bord asc" +
            " limit 10", connexion))
        {
            c.Parameters.Add("plancher", NpgsqlDbType.Timestamp).Value = DatesChifa.PlancherCredible;
            await using NpgsqlDataReader l = await c.ExecuteReaderAsync(jeton).ConfigureAwait(false);
            while (await l.ReadAsync(jeton).ConfigureAwait(false))
            {
                DateTime? cloture = DateOuNull(l, 3);
                // The invoice total (column 4) is passed before mont_vir (column 2), matching the
                // record's parameter order.
                plusAnciens.Add(new(
                    Texte(l, 0) ?? "?",
                    Texte(l, 1),
                    l.GetDecimal(4),
                    l.GetDecimal(2),
                    DatesChifa.Reelle(cloture),
                    DatesChifa.AgeJours(cloture, aujourdhui)));
            }
        }

        return new(ouverts, sansVirement, montantSansVirement, plusAnciens);
    }

    /// <summary>Les bordereaux clos mais jamais payés.</summary>
    public async Task<IReadOnlyList<BordereauBrut>> BordereauxACreanceAsync(CancellationToken jeton)
    {
        await using NpgsqlConnection connexion = await connexions.OuvrirAsync(jeton).ConfigureAwait(false);
        // Uses the same filter as the list in BordereauxAsync but with no order and no limit.
        // count(f.num_fact) gives 0 and max(f.date_fact) gives NULL for a batch without invoices.
        await using NpgsqlCommand commande = new(
            "select b.num_bord, b.code_centre, coalesce(b.mont_vir, 0), b.date_cloture," +
            "       max(f.date_fact), count(f.num_fact)," +
            "       coalesce(sum(f.mont_off), 0) + coalesce(sum(f.mont_maj), 0)" +
            "         + coalesce(sum(f.mont_maj_fae), 0)" +
            "  from bordereau b" +
            "  left join facture f on f.num_bord = b.num_bord" +
            " where b.etat = 'C' and (b.mont_vir is null or b.mont_vir = 0)" +
            " group by b.num_bord, b.code_centre, b.mont_vir, b.date_cloture", connexion);

        List<BordereauBrut> liste = [];
        await using NpgsqlDataReader lecteur = await commande.ExecuteReaderAsync(jeton).ConfigureAwait(false);
        while (await lecteur.ReadAsync(jeton).ConfigureAwait(false))
        {
            liste.Add(new(Texte(lecteur, 0) ?? "?", Texte(lecteur, 1), lecteur.GetDecimal(2),
                DateOuNull(lecteur, 3), DateOuNull(lecteur, 4), (int)lecteur.GetInt64(5), lecteur.GetDecimal(6)));
        }
        return liste;
    }

    /// <summary>
    /// Les montants mensuels des factures, pour les douze mois les plus récents.
    /// </summary>
    public async Task<IReadOnlyList<decimal>> MontantsMensuelsAsync(CancellationToken jeton)
    {
        await using NpgsqlConnection connexion = await connexions.OuvrirAsync(jeton).ConfigureAwait(false);
        // Grouping on the zero-padded 'YYYY-MM' text makes the descending order chronological,
        // newest first. Months without invoices produce no row, so the result can hold fewer than
        // twelve entries and skip months. Invoices with a null date_fact form one group, which
        // descending order puts first.
        await using NpgsqlCommand commande = new(
            "select coalesce(sum(mont_off), 0) + coalesce(sum(mont_maj), 0)" +
            "         + coalesce(sum(mont_maj_fae), 0)" +
            "  from facture" +
            " group by to_char(date_fact, 'YYYY-MM')" +
            " order by to_char(date_fact, 'YYYY-MM') desc" +
            " limit 12", connexion);

        List<decimal> liste = [];
        await using NpgsqlDataReader lecteur = await commande.ExecuteReaderAsync(jeton).ConfigureAwait(false);
        // Only amounts are returned, with no month label, so index 0 is the most recent month that
        // has invoices.
        while (await lecteur.ReadAsync(jeton).ConfigureAwait(false))
            liste.Add(lecteur.GetDecimal(0));
        return liste;
    }

    /// <summary>
    /// Les factures d'un bordereau, avec leurs montants et leur date.
    /// </summary>
    public async Task<IReadOnlyList<FactureAttendue>> FacturesDuBordereauAsync(
        string numBord, CancellationToken jeton)
    {
        await using NpgsqlConnection connexion = await connexions.OuvrirAsync(jeton).ConfigureAwait(false);
        // The first amount is the invoice total, with each null part counted as 0. The two
        // surcharge parts follow on their own.
        await using NpgsqlCommand commande = new(
            "select num_fact," +
            "       coalesce(mont_off, 0) + coalesce(mont_maj, 0) + coalesce(mont_maj_fae, 0)," +
            "       coalesce(mont_maj, 0)," +
            "       coalesce(mont_maj_fae, 0)," +
            "       date_fact" +
            "  from facture where num_bord = @b", connexion);
        // numBord is sent as given, without trimming, and must match the stored value.
        commande.Parameters.AddWithValue("b", numBord);

        List<FactureAttendue> liste = [];
        await using NpgsqlDataReader lecteur = await commande.ExecuteReaderAsync(jeton).ConfigureAwait(false);
        while (await lecteur.ReadAsync(jeton).ConfigureAwait(false))
        {
            // The timestamp is cut to its date, and a null date stays null.
            liste.Add(new(Texte(lecteur, 0) ?? "?",
                DateOuNull(lecteur, 4) is DateTime d ? DateOnly.FromDateTime(d) : null,
                lecteur.GetDecimal(1), lecteur.GetDecimal(2), lecteur.GetDecimal(3)));
        }
        return liste;
    }

    /// <summary>
    /// Les avis du contrôle médical sur les factures des derniers jours, depuis la table `facture_cm`.
    /// </summary>
    public async Task<IReadOnlyList<AvisCm>> AvisControleMedicalAsync(int jours, CancellationToken jeton)
    {
        await using NpgsqlConnection connexion = await connexions.OuvrirAsync(jeton).ConfigureAwait(false);
        await using NpgsqlCommand commande = new(
            "select num_fact, decision_cm, date_cm, date_fact\n" +
            "  from facture_cm\n" +
            " where date_fact >= @depuis\n" +
            " order by date_fact desc", connexion);
        // Math.Abs makes a negative count act like a positive one. For jours = 7 the bound is
        // local midnight today minus seven days, so today and the seven previous days are
        // included. The clock read here is the agent's own, not a date from the caller.
        commande.Parameters.Add("depuis", NpgsqlDbType.Timestamp).Value =
            DateTime.Now.Date.AddDays(-Math.Abs(jours));

        List<AvisCm> liste = [];
        await using NpgsqlDataReader lecteur = await commande.ExecuteReaderAsync(jeton).ConfigureAwait(false);
        while (await lecteur.ReadAsync(jeton).ConfigureAwait(false))
        {
            // decision_cm goes through Entier, so a missing decision becomes null rather than an
            // error.
            liste.Add(new(Texte(lecteur, 0) ?? "?", Entier(lecteur, 1),
                DateOuNull(lecteur, 2), DateOuNull(lecteur, 3)));
        }
        return liste;
    }
}
