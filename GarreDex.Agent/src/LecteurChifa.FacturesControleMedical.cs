/*
 * Reads the claims database over PostgreSQL through Npgsql, and every public method opens its own
 * connection with await using and releases it before returning. The invoice journal and the
 * medical-control journal each run a page query, then follow-up queries for names or totals.
 * Single-invoice and single-decision reads work in two steps: a header query that returns null
 * when nothing matches, then a line query joined to the medicine catalogue. Separate methods count
 * pending control requests and rights expiring within a window, and list open stock shortages not
 * yet reported. Nullable columns are turned into "?", 0, false or null by small reader helpers.
 */
using System.Data;
using Npgsql;
using NpgsqlTypes;
using GarreDex.Protocol;

namespace GarreDex.Agent;

/// <summary>
/// Lecture de la base CHIFA (factures, contrôle médical, droits, ruptures).
/// </summary>
public sealed partial class LecteurChifa
{
    public async Task<JournalFactures> JournalFacturesAsync(string recherche, int maximum, CancellationToken jeton)
    {
        // A null search becomes empty, and a maximum of zero or below becomes 1, so the query
        // always has a positive limit.
        var texte = (recherche ?? string.Empty).Trim();
        var plafond = Math.Max(1, maximum);

        await using var connexion = await connexions.OuvrirAsync(jeton).ConfigureAwait(false);
        // The only text spliced into the SQL is one of two constant fragments; the search term
        // itself is bound as @motif, wrapped in % so it matches anywhere in the invoice or insured
        // number.
        var filtre = texte.Length > 0 ? "where f.num_fact like @motif or f.num_assure like @motif" : string.Empty;
        var resumes = new List<FactureResume>();
        await using (var commande = new NpgsqlCommand(
            "select f.num_fact, f.date_fact, f.num_assure, f.rang_ad, f.num_bord,\n" +
            "       coalesce(f.mont_off, 0) + coalesce(f.mont_maj, 0) + coalesce(f.mont_maj_fae, 0),\n" +
            "       coalesce(f.mont_as, 0)\n" +
            "  from facture f\n" +
            "  " + filtre + "\n" +
            " order by f.date_fact desc nulls last, f.num_fact desc\n" +
            " limit @max", connexion))
        {
            // Asking for one row more than the cap shows whether the list was cut: with maximum
            // 200 the limit is 201, and 201 rows back means at least one invoice is hidden.
            commande.Parameters.AddWithValue("max", plafond + 1);
            if (texte.Length > 0) commande.Parameters.AddWithValue("motif", "%" + texte + "%");
            await using var lecteur = await commande.ExecuteReaderAsync(jeton).ConfigureAwait(false);
            while (await lecteur.ReadAsync(jeton).ConfigureAwait(false))
            {
                // The amount is already the sum of three columns with nulls counted as 0, so
                // GetDecimal cannot meet a null there. A null invoice number shows as "?". The
                // beneficiary stays null here and is filled in only after the extra row is
                // dropped.
                resumes.Add(new FactureResume(
                    Texte(lecteur, 0) ?? "?",
                    DateOuNull(lecteur, 1) is { } d ? DateOnly.FromDateTime(d) : null,
                    Texte(lecteur, 2), Texte(lecteur, 3), null, Texte(lecteur, 4),
                    lecteur.GetDecimal(5), lecteur.GetDecimal(6)));
            }
        }

        // On charge un de plus que demandé pour savoir s'il y a mieux que ce que l'on
        // montre : annoncer « 200 factures » alors qu'il y en a plus serait un mensonge.
        var tronquee = resumes.Count > plafond;
        // The extra row is removed before names are fetched, so the name query covers only the
        // invoices actually returned.
        if (tronquee) resumes.RemoveRange(plafond, resumes.Count - plafond);

        // Les noms viennent du fichier des bénéficiaires. Un bénéficiaire absent de ce fichier reste anonyme.
        var noms = await NomsBeneficiairesAsync(connexion, resumes, jeton).ConfigureAwait(false);
        // The key is built exactly as in NomsBeneficiairesAsync, number then "|" then rank; a null
        // rank gives "123|" on both sides. A missing key yields null, and the with expression
        // keeps every other field.
        var a = resumes.Select(r => r with
        {
            Beneficiaire = noms.GetValueOrDefault(r.NumAssure + "|" + r.RangAd),
        }).ToList();
        return new JournalFactures(a, tronquee, DateTimeOffset.Now);
    }

    /// <summary>
    /// Les noms des bénéficiaires des factures, par « numéro d'assuré|rang ».
    /// </summary>
    private static async Task<Dictionary<string, string>> NomsBeneficiairesAsync(
        NpgsqlConnection connexion, IReadOnlyList<FactureResume> factures, CancellationToken jeton)
    {
        // Blank numbers are dropped and duplicates merged, so each insured number is sent once;
        // with none left, the query is skipped and an empty map is returned.
        var numeros = factures.Select(f => f.NumAssure).Where(n => !string.IsNullOrWhiteSpace(n)).Distinct(StringComparer.Ordinal).ToArray();
        var noms = new Dictionary<string, string>(StringComparer.Ordinal);
        if (numeros.Length == 0) return noms;

        await using var commande = new NpgsqlCommand(
            "select num_assure, rang_ad, nom, prenom from beneficiaire where num_assure = any(@n)", connexion);
        // The array is bound to = any(@n), so one round trip loads every rank of every insured
        // number; the pairing with rank happens in the dictionary key.
        commande.Parameters.AddWithValue("n", numeros);
        await using var lecteur = await commande.ExecuteReaderAsync(jeton).ConfigureAwait(false);
        while (await lecteur.ReadAsync(jeton).ConfigureAwait(false))
        {
            var nom = BeneficiaireChifa.NomComplet(Texte(lecteur, 2), Texte(lecteur, 3));
            // An empty composed name is not stored, so that beneficiary stays anonymous rather
            // than showing a blank name. If the same number and rank appear twice, the later row
            // overwrites the earlier one.
            if (nom.Length > 0)
                noms[Texte(lecteur, 0) + "|" + Texte(lecteur, 1)] = nom;
        }
        return noms;
    }

    public async Task<FactureChifa?> FactureAsync(string numFact, CancellationToken jeton)
    {
        // Blank input returns null without touching the database, the same result as an invoice
        // that does not exist.
        if (string.IsNullOrWhiteSpace(numFact)) return null;

        await using var connexion = await connexions.OuvrirAsync(jeton).ConfigureAwait(false);
        FactureChifa? entete = null;
        await using (var commande = new NpgsqlCommand(
            "select num_fact, date_fact, num_assure, rang_ad, num_bord,\n" +
            "       coalesce(mont_off, 0), coalesce(mont_maj, 0), coalesce(mont_maj_fae, 0),\n" +
            "       coalesce(mont_as, 0)\n" +
            "  from facture where num_fact = @f", connexion))
        {
            commande.Parameters.AddWithValue("f", numFact.Trim());
            await using var lecteur = await commande.ExecuteReaderAsync(jeton).ConfigureAwait(false);
            if (await lecteur.ReadAsync(jeton).ConfigureAwait(false))
            {
                // The header is built with an empty line list that is replaced at the end, and the
                // three amount parts are kept separate here, unlike in the journal.
                entete = new FactureChifa(
                    Texte(lecteur, 0) ?? "?",
                    DateOuNull(lecteur, 1) is { } d ? DateOnly.FromDateTime(d) : null,
                    Texte(lecteur, 2), Texte(lecteur, 3), Texte(lecteur, 4),
                    lecteur.GetDecimal(5), lecteur.GetDecimal(6), lecteur.GetDecimal(7), lecteur.GetDecimal(8),
                    []);
            }
        }
        // Lines are only queried once the header exists, so an unknown number costs a single
        // query.
        if (entete == null) return null;

        var lignes = new List<LigneFactureChifa>();
        // Left joins keep a line even when its medicine or form is missing from the catalogue.
        // Lines are sorted by pharmacy amount, largest first, with null amounts at the end.
        await using (var commande = new NpgsqlCommand(
            "select d.num_enr, d.qte, d.ppa, d.mont, d.mont_pharm, d.mont_as, d.remboursable,\n" +
            "       m.nom_com, m.dosage, m.unite, m.conditionnement, fo.libelle_court\n" +
            "  from detail_fact d\n" +
            "  left join medicament m on m.num_enr = d.num_enr\n" +
            "  left join forme fo on fo.code_forme = m.code_forme\n" +
            " where d.num_fact = @f\n" +
            " order by d.mont_pharm desc nulls last", connexion))
        {
            commande.Parameters.AddWithValue("f", numFact.Trim());
            await using var lecteur = await commande.ExecuteReaderAsync(jeton).ConfigureAwait(false);
            while (await lecteur.ReadAsync(jeton).ConfigureAwait(false))
            {
                // Composer receives the short form label (column 11) before the packaging (column
                // 10). An empty designation becomes a fixed label. Null numbers read as 0 and a
                // null reimbursable flag reads as false.
                lignes.Add(new LigneFactureChifa(
                    Texte(lecteur, 0) ?? "?",
                    MedicamentChifa.Composer(Texte(lecteur, 7), Texte(lecteur, 8), Texte(lecteur, 9), Texte(lecteur, 11), Texte(lecteur, 10)) is { Length: > 0 } designation ? designation : "Médicament inconnu du catalogue",
                    DecimalOuZero(lecteur, 1), DecimalOuZero(lecteur, 2), DecimalOuZero(lecteur, 3), DecimalOuZero(lecteur, 4), DecimalOuZero(lecteur, 5), !lecteur.IsDBNull(6) && lecteur.GetBoolean(6)));
            }
        }
        return entete with { Lignes = lignes };
    }

    /// <summary>Les décisions du contrôle médical (facture_cm), plus récentes d'abord.</summary>
    public async Task<JournalCm> JournalControleMedicalAsync(DateOnly aujourdhui, int maximum,
        CancellationToken jeton)
    {
        await using var connexion = await connexions.OuvrirAsync(jeton).ConfigureAwait(false);

        var avis = new List<AvisCmResume>();
        // The subquery totals, per invoice, the number of lines, how many have a rejected quantity
        // above zero, and the value rejected, quantity times ppa. The left join with coalesce
        // shows zero for decisions with no detail lines. Decision 0 is left out, since those are
        // the pending requests counted separately.
        await using (var commande = new NpgsqlCommand(
            "select f.num_fact, f.date_fact, f.date_cm, f.ref_cm, f.decision_cm, f.motif_cm,\n" +
            "       f.num_assure, f.rang_ad,\n" +
            "       coalesce(f.mont_fact, 0), coalesce(f.mont_off, 0),\n" +
            "       coalesce(d.lignes, 0), coalesce(d.refusees, 0), coalesce(d.valeur_refusee, 0)\n" +
            "  from facture_cm f\n" +
            "  left join (\n" +
            "       select num_fact,\n" +
            "              count(*) lignes,\n" +
            "              sum(case when qte_rej > 0 then 1 else 0 end) refusees,\n" +
            "              sum(case when qte_rej > 0 then qte_rej * ppa else 0 end) valeur_refusee\n" +
            "         from detail_fact_cm group by num_fact\n" +
            "       ) d on d.num_fact = f.num_fact\n" +
            " where f.decision_cm is not null and f.decision_cm <> 0\n" +
            " order by f.date_cm desc nulls last, f.num_fact desc\n" +
            " limit @max", connexion))
        {
            commande.Parameters.AddWithValue("max", Math.Max(1, maximum));
            await using var lecteur = await commande.ExecuteReaderAsync(jeton).ConfigureAwait(false);
            while (await lecteur.ReadAsync(jeton).ConfigureAwait(false))
                avis.Add(LireResume(lecteur));
        }

        // The total cut covers every decided request in the table, not only the rows shown in the
        // journal.
        decimal totalCoupe;
        await using (var somme = new NpgsqlCommand(
            "select coalesce(sum(d.qte_rej * d.ppa), 0)\n" +
            "  from detail_fact_cm d\n" +
            "  join facture_cm f on f.num_fact = d.num_fact\n" +
            " where d.qte_rej > 0 and f.decision_cm is not null and f.decision_cm <> 0", connexion))
        {
            var valeur = await somme.ExecuteScalarAsync(jeton).ConfigureAwait(false);
            totalCoupe = (decimal)(valeur ?? 0m);
        }

        // Runs on a connection of its own while this method's connection is still open.
        var (enAttente, plusAncienne) = await DemandesCmSansReponseAsync(aujourdhui, jeton).ConfigureAwait(false);

        int avisRendus;
        await using (var compte = new NpgsqlCommand(
            "select count(*) from facture_cm where decision_cm is not null and decision_cm <> 0", connexion))
        {
            var valeur = await compte.ExecuteScalarAsync(jeton).ConfigureAwait(false);
            // count(*) comes back as a 64-bit integer, hence the cast to long before int; like the
            // total, it ignores the maximum, so it can exceed the number of decisions listed.
            avisRendus = (int)(long)(valeur ?? 0L);
        }

        return new JournalCm(enAttente, plusAncienne, totalCoupe, avis, DateTimeOffset.Now, avisRendus);
    }

    /// <summary>Le contenu d'un avis : une ligne par médicament demandé et ce qui en a été accordé.</summary>
    public async Task<AvisCmDetail?> AvisCmAsync(string numFact, CancellationToken jeton)
    {
        // Blank input and an unknown number both return null.
        if (string.IsNullOrWhiteSpace(numFact)) return null;

        await using var connexion = await connexions.OuvrirAsync(jeton).ConfigureAwait(false);

        AvisCmResume? entete = null;
        // Same columns in the same order as the journal query, because LireResume reads both by
        // position.
        await using (var commande = new NpgsqlCommand(
            "select f.num_fact, f.date_fact, f.date_cm, f.ref_cm, f.decision_cm, f.motif_cm,\n" +
            "       f.num_assure, f.rang_ad,\n" +
            "       coalesce(f.mont_fact, 0), coalesce(f.mont_off, 0),\n" +
            "       coalesce(d.lignes, 0), coalesce(d.refusees, 0), coalesce(d.valeur_refusee, 0)\n" +
            "  from facture_cm f\n" +
            "  left join (\n" +
            "       select num_fact,\n" +
            "              count(*) lignes,\n" +
            "              sum(case when qte_rej > 0 then 1 else 0 end) refusees,\n" +
            "              sum(case when qte_rej > 0 then qte_rej * ppa else 0 end) valeur_refusee\n" +
            "         from detail_fact_cm group by num_fact\n" +
            "       ) d on d.num_fact = f.num_fact\n" +
            " where f.num_fact = @f", connexion))
        {
            commande.Parameters.AddWithValue("f", numFact.Trim());
            await using var lecteur = await commande.ExecuteReaderAsync(jeton).ConfigureAwait(false);
            if (await lecteur.ReadAsync(jeton).ConfigureAwait(false))
                entete = LireResume(lecteur);
        }
        if (entete == null) return null;

        var lignes = new List<LigneAvisCm>();
        await using (var commande = new NpgsqlCommand(
            "select d.num_enr, d.qte, d.qte_accord, d.qte_rej, d.ppa, d.mont, d.decision_cm,\n" +
            "       m.nom_com, m.dosage, m.unite, m.conditionnement, fo.libelle_court\n" +
            "  from detail_fact_cm d\n" +
            "  left join medicament m on m.num_enr = d.num_enr\n" +
            "  left join forme fo on fo.code_forme = m.code_forme\n" +
            " where d.num_fact = @f\n" +
            // Les refus d'abord, puis l'ordre saisi.
            " order by case when coalesce(d.qte_rej, 0) > 0 then 0 else 1 end, d.num_enr", connexion))
        {
            commande.Parameters.AddWithValue("f", numFact.Trim());
            await using var lecteur = await commande.ExecuteReaderAsync(jeton).ConfigureAwait(false);
            while (await lecteur.ReadAsync(jeton).ConfigureAwait(false))
            {
                // A null per-line decision stays null text, and the unknown-medicine fallback is
                // the same as for invoices.
                lignes.Add(new LigneAvisCm(
                    Texte(lecteur, 0) ?? "?",
                    MedicamentChifa.Composer(Texte(lecteur, 7), Texte(lecteur, 8), Texte(lecteur, 9), Texte(lecteur, 11), Texte(lecteur, 10)) is { Length: > 0 } d ? d : "Médicament inconnu du catalogue",
                    DecimalOuZero(lecteur, 1), DecimalOuZero(lecteur, 2), DecimalOuZero(lecteur, 3), DecimalOuZero(lecteur, 4),
                    DecimalOuZero(lecteur, 5), Texte(lecteur, 6)));
            }
        }

        // The note is worked out from the header and the lines, so the caller shows it without
        // reading either again.
        return new AvisCmDetail(entete, lignes, NoteAvis(entete, lignes));
    }

    /// <summary>
    /// La note qui explique ce que les lignes d'un avis ne disent pas, ou rien.
    /// </summary>
    private static string? NoteAvis(AvisCmResume entete, IReadOnlyList<LigneAvisCm> lignes)
    {
        // The checks run in order: no lines wins over any decision, so an empty rejection gets the
        // no-line message. The strings compared come from the decision text written in LireResume.
        if (lignes.Count == 0)
            return "Le contrôle médical n'a enregistré aucune ligne pour cette facture.";
        if (entete.Decision == "Rejet")
            return "Sur un rejet, CHIFA ne renseigne pas les quantités accordées : seules les lignes marquées refusées le sont avec certitude.";
        if (entete.Decision is "Attente" or "Convocation")
            return "Aucune décision par médicament : l'ordonnance est affichée telle qu'elle a été envoyée.";
        return null;
    }

    /// <summary>
    /// Une ligne du journal, pour un avis. Colonnes dans l'ordre du SELECT commun du journal.
    /// </summary>
    private static AvisCmResume LireResume(NpgsqlDataReader ligne) => new(
        Texte(ligne, 0) ?? "?",
        DateOuNull(ligne, 1) is { } d1 ? DateOnly.FromDateTime(d1) : null,
        DateOuNull(ligne, 2) is { } d2 ? DateOnly.FromDateTime(d2) : null,
        Texte(ligne, 3),
        DecisionControleMedical.Depuis(Entier(ligne, 4)).ToString(),
        Texte(ligne, 5), Texte(ligne, 6), Texte(ligne, 7),
        ligne.GetDecimal(8), ligne.GetDecimal(9),
        (int)ligne.GetInt64(10), (int)ligne.GetInt64(11), ligne.GetDecimal(12));

    /// <summary>
    /// A null value and a real zero both come back as 0.
    /// </summary>
    private static decimal DecimalOuZero(IDataRecord ligne, int i) =>
        ligne.IsDBNull(i) ? 0 : ligne.GetDecimal(i);

    /// <summary>Nombre et âge des demandes de contrôle médical laissées sans réponse.</summary>
    public async Task<(int Nombre, int? PlusAncienneJours)> DemandesCmSansReponseAsync(
        DateOnly aujourdhui, CancellationToken jeton)
    {
        await using var connexion = await connexions.OuvrirAsync(jeton).ConfigureAwait(false);
        await using var commande = new NpgsqlCommand(
            "select count(*), min(date_fact) from facture_cm where decision_cm = 0", connexion);
        await using var lecteur = await commande.ExecuteReaderAsync(jeton).ConfigureAwait(false);
        if (!await lecteur.ReadAsync(jeton).ConfigureAwait(false)) return (0, null);
        var nombre = (int)lecteur.GetInt64(0);
        // The age of the oldest pending request is measured from the invoice date against the day
        // passed in.
        return (nombre, DatesChifa.AgeJours(DateOuNull(lecteur, 1), aujourdhui));
    }

    public async Task<int> DroitsQuiExpirentAsync(int fenetreJours, CancellationToken jeton)
    {
        await using var connexion = await connexions.OuvrirAsync(jeton).ConfigureAwait(false);
        // Bornes comprises : un droit qui ferme le dernier jour de la fenêtre compte encore.
        await using var commande = new NpgsqlCommand(
            "select coalesce(sum(case when date_fin_droit >= @debut and date_fin_droit <= @fin\n" +
            "                         then 1 else 0 end), 0)\n" +
            "  from attestation_mc", connexion);
        // Le début à minuit du jour, pour compter aussi les droits qui ferment aujourd'hui.
        var debut = DateTime.Now.Date;
        // Both bounds are dates, so with a 30-day window starting on the 10th the count covers the
        // 10th to the 40th day inclusive, 31 days in all.
        commande.Parameters.Add("debut", NpgsqlDbType.Date).Value = debut;
        // The window's sign is dropped, so -7 looks ahead seven days just like 7.
        commande.Parameters.Add("fin", NpgsqlDbType.Date).Value = debut.AddDays(Math.Abs(fenetreJours));
        var valeur = await commande.ExecuteScalarAsync(jeton).ConfigureAwait(false);
        // Summing the case expression counts matches, and coalesce makes an empty table return 0.
        return Convert.ToInt32(valeur ?? 0);
    }

    /// <summary>Les ruptures de stock en cours dont le signalement n'a pas encore été transmis.</summary>
    public async Task<IReadOnlyList<RuptureSignalee>> RupturesNonTransmisesAsync(CancellationToken jeton)
    {
        await using var connexion = await connexions.OuvrirAsync(jeton).ConfigureAwait(false);
        // A shortage is listed while it has no end date and its reported flag is false or was
        // never set.
        await using var commande = new NpgsqlCommand(
            "select code_medic, date_signal\n" +
            "  from rupture_stock\n" +
            " where (signalement_transmis is null or signalement_transmis = false)\n" +
            "   and date_fin is null", connexion);
        var liste = new List<RuptureSignalee>();
        await using var lecteur = await commande.ExecuteReaderAsync(jeton).ConfigureAwait(false);
        while (await lecteur.ReadAsync(jeton).ConfigureAwait(false))
            liste.Add(new RuptureSignalee(Texte(lecteur, 0) ?? "?", DateOuNull(lecteur, 1)));
        return liste;
    }
}
