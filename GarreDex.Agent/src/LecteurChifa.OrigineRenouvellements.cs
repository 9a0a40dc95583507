/*
 * Reads a PostgreSQL claims database through parameterised, read-only queries, and each public
 * method opens and disposes its own connection from connexions.OuvrirAsync. OrigineAsync counts the
 * qualifying invoices and then sums them per prescriber, merging in memory the names that
 * normalise to the same key. RenouvellementsAsync keeps the latest long-treatment line per
 * beneficiary and product and classes its end date. It then groups these lines by patient into an
 * upcoming list and an overdue list, each capped. CodePsAsync returns the provider code from one
 * parametre row.
 */
using Npgsql;
using GarreDex.Protocol;

namespace GarreDex.Agent;

/// <summary>
/// Lecteur de la base METIER PostgreSQL. Toutes les requêtes sont paramétrées (rien n'est
/// interpolé à partir de données). Lecture seule : aucune écriture.
/// </summary>
public sealed partial class LecteurChifa
{
    private static readonly (string Table, string[] Colonnes)[] SchemaAttendu =
    [
        ("parametre",   ["nom_pharmacie", "code_ps", "version", "version_db",
                         "next_num_fact", "next_num_bord", "date_medicament", "date_tarif",
                         "date_liste_noire", "date_liste_mc", "date_mut_radie", "date_specialite"]),
        ("facture",     ["num_fact", "date_fact", "mont_off", "mont_as", "mont_maj", "mont_maj_fae"]),
        ("bordereau",   ["num_bord", "etat", "mont_vir", "date_cloture"]),
    ];

    private static readonly string[] JoursSemaine =
        ["Lundi", "Mardi", "Mercredi", "Jeudi", "Vendredi", "Samedi", "Dimanche"];

    /// <summary>Origine des ordonnances : prescripteurs regroupés par nom normalisé.</summary>
    public async Task<ResumeOrigine> OrigineAsync(CancellationToken jeton)
    {
        // Both commands run on this one connection, so each reader is closed by its own using
        // block before the next command starts, because Npgsql cannot run a second command while a
        // reader is open.
        await using var connexion = await connexions.OuvrirAsync(jeton).ConfigureAwait(false);

        var ordonnancesTotal = 0;
        DateOnly? depuis = null;
        await using (var commande = new NpgsqlCommand("""
            select count(*), min(f.date_fact)
              from facture f
             where f.date_fact is not null and coalesce(f.etat, 'S') <> 'A'
            """, connexion))
        await using (var lecteur = await commande.ExecuteReaderAsync(jeton).ConfigureAwait(false))
        {
            if (await lecteur.ReadAsync(jeton).ConfigureAwait(false))
            {
                // count(*) is bigint in PostgreSQL, hence GetInt64. The aggregate always yields
                // one row, and min() is null when nothing matches, so depuis then stays null.
                ordonnancesTotal = lecteur.IsDBNull(0) ? 0 : (int)lecteur.GetInt64(0);
                var premiere = DateOuNull(lecteur, 1);
                if (premiere is not null)
                {
                    depuis = DateOnly.FromDateTime(premiere.Value);
                }
            }
        }

        // SQL groups on the exact trimmed text. Texts that Normaliser maps to the same key are
        // summed here, and each raw spelling is kept in Frappes, so Frappes.Count gives the number
        // of spellings merged.
        var groupes = new Dictionary<string, GroupePrescripteur>(StringComparer.Ordinal);
        var ordonnancesNommees = 0;
        var serviNomme = 0m;
        await using (var commande = new NpgsqlCommand("""
            select trim(f.prescripteur) as nom, count(*) as ordonnances,
                   count(distinct f.num_assure || '|' || f.rang_ad) as patients,
                   sum(coalesce(f.mont_off, 0) + coalesce(f.mont_as, 0)) as servi
              from facture f
             where f.date_fact is not null and coalesce(f.etat, 'S') <> 'A'
               and coalesce(trim(f.prescripteur), '') <> ''
             group by trim(f.prescripteur)
            """, connexion))
        await using (var lecteur = await commande.ExecuteReaderAsync(jeton).ConfigureAwait(false))
        {
            while (await lecteur.ReadAsync(jeton).ConfigureAwait(false))
            {
                var frappe = Texte(lecteur, 0);
                var cle = Prescripteur.Normaliser(frappe);
                // A name with no key is skipped before it is counted, so its prescriptions stay
                // out of ordonnancesNommees but remain in ordonnancesTotal.
                if (cle is null)
                {
                    continue;
                }
                var ordonnances = lecteur.IsDBNull(1) ? 0 : (int)lecteur.GetInt64(1);
                ordonnancesNommees += ordonnances;
                if (!groupes.TryGetValue(cle, out var groupe))
                {
                    groupe = new GroupePrescripteur();
                    groupes[cle] = groupe;
                }
                groupe.Frappes.Add(frappe);
                groupe.Ordonnances += ordonnances;
                // The SQL makes patient counts distinct per spelling, so adding them counts a
                // patient once for each spelling they appear under.
                groupe.Patients += lecteur.IsDBNull(2) ? 0 : (int)lecteur.GetInt64(2);
                var servi = DecimalOuZero(lecteur, 3);
                groupe.Servi += servi;
                serviNomme += servi;
            }
        }

        // Orders by prescription count, then by amount served, both descending.
        var prescripteurs = groupes.Values
            .Select(g => new OriginePrescripteur(
                Prescripteur.Afficher(g.Frappes), g.Ordonnances, g.Patients, g.Servi, g.Frappes.Count))
            .OrderByDescending(p => p.Ordonnances)
            .ThenByDescending(p => p.Servi)
            .ToList();
        // Only the first 40 prescribers are returned, while the prescriber count and the count
        // with exactly one prescription use the full list. The timestamp records when the summary
        // was built.
        return new ResumeOrigine(
            prescripteurs.Take(40).ToList(), ordonnancesTotal, ordonnancesNommees, prescripteurs.Count,
            prescripteurs.Count(p => p.Ordonnances == 1), serviNomme, depuis, DateTimeOffset.Now);
    }

    /// <summary>Traitements chroniques dont la fin tombe entre 30 jours passés et 7 jours à venir.</summary>
    public async Task<ResumeRenouvellements> RenouvellementsAsync(
        DateOnly aujourdhui, CancellationToken jeton)
    {
        // A treatment line counts as chronic from 60 days of treatment upward.
        const int chronique = 60;
        // For a day D, the window runs from D−30 to D+7, with both bounds inclusive in the SQL
        // between. These bounds go as midnight DateTime values and are compared with date + days.
        var debut = aujourdhui.AddDays(-30).ToDateTime(TimeOnly.MinValue);
        var fin = aujourdhui.AddDays(7).ToDateTime(TimeOnly.MinValue);

        // distinct on, ordered by date_fact desc, keeps only the latest invoice per (insured,
        // rank, product) before the window filter applies. An older invoice ending in the window
        // is therefore dropped when a newer one exists. The left joins keep rows with no
        // beneficiary, medication or form, and return nulls for those columns.
        const string sql = """
            select x.num_assure, x.rang_ad, x.num_enr, x.date_fact, x.duree_trait, x.valeur,
                   b.nom, b.prenom,
                   m.nom_com, m.dosage, m.unite, m.conditionnement, fo.libelle_court
            from (
                select distinct on (f.num_assure, f.rang_ad, d.num_enr)
                    f.num_assure, f.rang_ad, d.num_enr, f.date_fact, d.duree_trait,
                    coalesce(f.mont_off, 0) + coalesce(f.mont_as, 0) as valeur
                from detail_fact d
                join facture f on f.num_fact = d.num_fact
                where d.duree_trait >= @chronique
                  and f.date_fact is not null
                order by f.num_assure, f.rang_ad, d.num_enr, f.date_fact desc
            ) x
            left join beneficiaire b
                   on b.num_assure = x.num_assure and b.rang_ad = x.rang_ad
            left join medicament m on m.num_enr = x.num_enr
            left join forme fo on fo.code_forme = m.code_forme
            where date(x.date_fact) + x.duree_trait::int between @debut and @fin
            """;

        await using var connexion = await connexions.OuvrirAsync(jeton).ConfigureAwait(false);
        await using var commande = new NpgsqlCommand(sql, connexion);
        commande.Parameters.AddWithValue("chronique", chronique);
        commande.Parameters.AddWithValue("debut", debut);
        commande.Parameters.AddWithValue("fin", fin);

        var parPatient = new Dictionary<string, FicheRenouvellement>(StringComparer.Ordinal);
        await using var lecteur = await commande.ExecuteReaderAsync(jeton).ConfigureAwait(false);
        while (await lecteur.ReadAsync(jeton).ConfigureAwait(false))
        {
            // Rows with no insured number are skipped, and a null rank becomes an empty string.
            var nss = Texte(lecteur, 0) ?? "";
            var rang = Texte(lecteur, 1) ?? "";
            if (nss.Length == 0)
            {
                continue;
            }
            var origine = DateOuNull(lecteur, 3);
            DateOnly? date = origine is null ? null : DateOnly.FromDateTime(origine.Value);
            var jours = Entier(lecteur, 4) ?? 0;

            // Lines that Classer marks Aucun take no part in the result.
            var etat = Renouvellements.Classer(date, jours, aujourdhui);
            if (etat == EtatRenouvellement.Aucun)
            {
                continue;
            }

            // Fin is the invoice date plus the treatment length. For example, an invoice date D
            // with 90 days gives D+90.
            var produit = new ProduitRenouvellement(
                Texte(lecteur, 2) ?? "",
                MedicamentChifa.Composer(
                    Texte(lecteur, 8), Texte(lecteur, 9), Texte(lecteur, 10),
                    Texte(lecteur, 11), Texte(lecteur, 12)),
                Fin: date.Value.AddDays(jours),
                Jours: Renouvellements.Jours(date, jours, aujourdhui));

            // Le couple (NSS, rang) identifie le bénéficiaire.
            var cle = BeneficiaireChifa.Cle(nss, rang);
            if (!parPatient.TryGetValue(cle, out var fiche))
            {
                // The name and first name come from the first row seen for this patient.
                fiche = new FicheRenouvellement(nss, rang, Texte(lecteur, 6), Texte(lecteur, 7));
                parPatient[cle] = fiche;
            }
            if (!lecteur.IsDBNull(5))
            {
                // The patient's value is the largest invoice value among their lines, not their
                // sum.
                fiche.Valeur = Math.Max(fiche.Valeur, lecteur.GetDecimal(5));
            }
            fiche.Lignes.Add((produit, etat));
        }

        // Par patient, les produits de l'état visé (à venir s'il y en a, sinon en retard),
        // triés par échéance ; le premier donne l'échéance du patient.
        var aVenir = new List<PatientRenouvellement>();
        var enRetard = new List<PatientRenouvellement>();
        foreach (var f in parPatient.Values)
        {
            // Upcoming lines take priority: a patient with any AVenir line shows only those,
            // otherwise only the EnRetard ones. The earliest Fin among them sets the patient's
            // deadline and Jours.
            var aDesAVenir = f.Lignes.Any(l => l.Item2 == EtatRenouvellement.AVenir);
            var visee = aDesAVenir ? EtatRenouvellement.AVenir : EtatRenouvellement.EnRetard;
            var produits = f.Lignes
                .Where(l => l.Item2 == visee)
                .Select(l => l.Item1)
                .OrderBy(p => p.Fin)
                .ToList();
            var premier = produits[0];

            // A patient with an upcoming line joins aVenir, and one with only overdue lines joins
            // enRetard.
            var patient = new PatientRenouvellement(
                f.Nss, f.Rang,
                f.Nom ?? "", f.Prenom ?? "",
                BeneficiaireChifa.Lien(f.Rang),
                visee.ToString(),
                premier.Fin,
                premier.Jours,
                f.Valeur,
                produits,
                null);
            (aDesAVenir ? aVenir : enRetard).Add(patient);
        }

        // The upcoming list is ordered by ascending Jours and the overdue list by descending
        // Jours.
        aVenir.Sort((a,b) => a.Jours.CompareTo(b.Jours));
        enRetard.Sort((a, b) => b.Jours.CompareTo(a.Jours));
        // Both lists are cut to PlafondRenouvellements, while the counts cover every patient. The
        // summed value covers only overdue patients.
        return new ResumeRenouvellements(
            aVenir.Take(PlafondRenouvellements).ToList(), enRetard.Take(PlafondRenouvellements).ToList(),
            aVenir.Count, enRetard.Count, enRetard.Sum(p => p.Valeur), aujourdhui);
    }

    /// <summary>Code du professionnel de santé enregistré dans les paramètres.</summary>
    public async Task<string?> CodePsAsync(CancellationToken jeton)
    {
        await using var connexion = await connexions.OuvrirAsync(jeton).ConfigureAwait(false);
        // limit 1 with no order by returns whichever row PostgreSQL yields first. The as string
        // cast gives null when there is no row or the value is not a string.
        await using var commande = new NpgsqlCommand("select code_ps from parametre limit 1", connexion);
        return await commande.ExecuteScalarAsync(jeton).ConfigureAwait(false) as string;
    }

    public sealed record BordereauBrut(
        string NumBord, string CodeCentre, decimal Vire, DateTime? Cloture,
        DateTime? DerniereFacture, int NbFactures, decimal Du);

    public sealed partial record AvisCm(string NumFact, int? Decision, DateTime? DateCm, DateTime? DateFact);
}
