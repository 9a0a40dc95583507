/*
 * Answers three kinds of read-only query against the CHIFA PostgreSQL tables: beneficiary search,
 * a patient file, and drug catalogue search and detail. Each public method opens its own
 * connection through connexions.OuvrirAsync and passes it to private static helpers, which run one after
 * another on it. The helpers build records from columns read by position, so the order of columns
 * in every select must match the indexes read. The two searches ask for one row more than they
 * return and use that extra row to set the truncation flag.
 */
using Npgsql;
using GarreDex.Protocol;

namespace GarreDex.Agent;

/// <summary>
/// Lectures du CHIFA en <b>lecture seule</b> : recherche de beneficiaire (par nom ou par numero),
/// fiche patient et catalogue des medicaments.
/// </summary>
public sealed partial class LecteurChifa
{
    /// <summary>
    /// Recherche d'un beneficiaire par numero d'assure (prefixe) ou par nom/prenom (contient),
    /// avec l'activite pharmacie du poste pour chacun — les plus actifs d'abord.
    /// On demande une ligne de plus que le plafond pour savoir s'il y a trop de reponses a afficher.
    /// </summary>
    public async Task<ResultatsRecherche> ChercherBeneficiairesAsync(string texte, CancellationToken jeton)
    {
        // A null input becomes empty and is trimmed, so anything shorter than two characters
        // returns an empty, untruncated result without touching the database.
        var recherche = (texte ?? string.Empty).Trim();
        if (recherche.Length < 2)
            return new ResultatsRecherche(Array.Empty<BeneficiaireResume>(), Tronquee: false);
        await using var connexion = await connexions.OuvrirAsync(jeton).ConfigureAwait(false);
        // The same text is tried as a prefix of the insured number and as a substring of the
        // uppercased surname or first name. Rows come back in name order, so the limit keeps the
        // first names alphabetically.
        await using var commande = new NpgsqlCommand(
            "select num_assure, rang_ad, nom, prenom\n  from beneficiaire\n where num_assure like @prefixe\n    or upper(nom) like @motif\n    or upper(prenom) like @motif\n order by nom, prenom\n limit @plafond", connexion);
        commande.Parameters.AddWithValue("prefixe", recherche + "%");
        commande.Parameters.AddWithValue("motif", "%" + recherche.ToUpperInvariant() + "%");
        // 41 is the display cap of 40 plus one sentinel row that shows whether more matches exist.
        commande.Parameters.AddWithValue("plafond", 41);
        var trouves = new List<(string Num, string Rang, string Nom, string Prenom)>();
        await using (var lecteur = await commande.ExecuteReaderAsync(jeton).ConfigureAwait(false))
        {
            while (await lecteur.ReadAsync(jeton).ConfigureAwait(false))
                trouves.Add((Texte(lecteur, 0) ?? "", Texte(lecteur, 1) ?? "", Texte(lecteur, 2) ?? "", Texte(lecteur, 3) ?? ""));
        }
        // With 41 rows read, tronquee is true and the last row in name order is dropped, leaving
        // 40. With 40 or fewer rows, nothing is removed.
        var tronquee = trouves.Count > 40;
        if (tronquee) trouves.RemoveAt(trouves.Count - 1);
        // L'activite vient du poste : 0 et « jamais » pour un beneficiaire encore inconnu du poste.
        var activite = await ActiviteParBeneficiaireAsync(connexion, jeton).ConfigureAwait(false);
        // The activity re-sort happens after the cap, so the 40 people kept are chosen by name
        // order and only then ranked by invoice count, with ties ordered by surname in the current
        // culture.
        var beneficiaires = trouves
            .Select(x =>
            {
                var cle = BeneficiaireChifa.Cle(x.Num, x.Rang);
                // A key missing from the dictionary yields the default tuple, which is 0 invoices
                // and a null date.
                var (nbFactures, derniereVisite) = activite.GetValueOrDefault(cle);
                return new BeneficiaireResume(
                    NumAssure: x.Num, RangAd: x.Rang, Nom: x.Nom, Prenom: x.Prenom,
                    BeneficiaireChifa.Lien(x.Rang), NbFactures: nbFactures,
                    DerniereDelivrance: DatesChifa.ReelleJour(derniereVisite));
            })
            .OrderByDescending(b => b.NbFactures).ThenBy(b => b.Nom, StringComparer.CurrentCulture)
            .ToList();
        return new ResultatsRecherche(beneficiaires, tronquee);
    }

    /// <summary>
    /// Le nombre de ventes pharmacie enregistrees sur CE poste par beneficiaire (numero + rang) et leur
    /// date la plus recente.
    /// </summary>
    static async Task<Dictionary<string, (int NbFactures, DateTime? Derniere)>> ActiviteParBeneficiaireAsync(NpgsqlConnection connexion, CancellationToken jeton)
    {
        // Returns one row per number and rank pair over the whole facture table, with its invoice
        // count and latest invoice date. The callers then look people up by key.
        await using var commande = new NpgsqlCommand(
            "select num_assure, rang_ad, count(*), max(date_fact) from facture group by 1, 2", connexion);
        // Keys are compared ordinally, so BeneficiaireChifa.Cle must build the same string here
        // and in the search for a lookup to hit.
        var activite = new Dictionary<string, (int, DateTime?)>(StringComparer.Ordinal);
        await using var lecteur = await commande.ExecuteReaderAsync(jeton).ConfigureAwait(false);
        while (await lecteur.ReadAsync(jeton).ConfigureAwait(false))
        {
            var cle = BeneficiaireChifa.Cle(Texte(lecteur, 0), Texte(lecteur, 1));
            // PostgreSQL returns count(*) as bigint, so it is read with GetInt64 and then narrowed
            // to int.
            activite[cle] = ((int)lecteur.GetInt64(2), DateOuNull(lecteur, 3));
        }
        return activite;
    }

    /// <summary>
    /// Fiche d'un beneficiaire : son identite, ses droits a l'instant, son historique et l'etat
    /// de chacun de ses traitements. <paramref name="aujourdhui"/> conditionne ces deux lectures.
    /// </summary>
    public async Task<FichePatient?> FichePatientAsync(string numAssure, string rangAd, DateOnly aujourdhui, CancellationToken jeton)
    {
        // Jamais d'erreur sur un identifiant incomplet, et les espaces fuyants
        // sont retires pour que la cle permette la recherche stricte.
        if (string.IsNullOrWhiteSpace(numAssure) || rangAd is null) return null;
        // The trimmed number and rank are the values used in every query and in the returned
        // identity.
        var nss = numAssure.Trim();
        var rang = rangAd.Trim();
        await using var connexion = await connexions.OuvrirAsync(jeton).ConfigureAwait(false);
        // Identite : nom et prenom, vides si le beneficiaire est inconnu du poste.
        var nom = string.Empty; var prenom = string.Empty;
        await using (var commande = new NpgsqlCommand(
            "select nom, prenom from beneficiaire where num_assure = @n and rang_ad = @r limit 1", connexion))
        {
            commande.Parameters.AddWithValue("n", nss); commande.Parameters.AddWithValue("r", rang);
            await using var lecteur = await commande.ExecuteReaderAsync(jeton).ConfigureAwait(false);
            // If no beneficiary row matches, the names stay empty but a file is still built from
            // the invoices and ACL rows.
            if (await lecteur.ReadAsync(jeton).ConfigureAwait(false)) { nom = Texte(lecteur, 0) ?? string.Empty; prenom = Texte(lecteur, 1) ?? string.Empty; }
        }
        // The history and the rights share one open connection, so they are awaited in turn. A
        // single NpgsqlConnection cannot run two commands at the same time.
        var historique = await HistoriqueAsync(connexion, nss, rang, aujourdhui, jeton).ConfigureAwait(false);
        var droits = await LireDroitsAsync(connexion, nss, rang, jeton, aujourdhui).ConfigureAwait(false);
        // History has one line per invoice detail, so distinct invoice numbers give the invoice
        // count. For example, three lines spread over invoices A and B give 2. Only the loaded
        // lines, capped by MaxLignesHistorique, are counted.
        var nbFactures = historique.Select(l => l.NumFact).Distinct(StringComparer.Ordinal).Count();
        var identite = new BeneficiaireResume(
            NumAssure: nss, RangAd: rang, Nom: nom, Prenom: prenom,
            BeneficiaireChifa.Lien(rang),
            NbFactures: nbFactures, DerniereDelivrance: historique.FirstOrDefault()?.Date);
        // A null droits means no acl row was found for this number and rank.
        string? avertissement = droits is null ? "Aucune attestation n'est enregistrée pour ce bénéficiaire sur ce poste." : null;
        return new FichePatient(identite, droits, historique, avertissement, null);
    }

    static async Task<IReadOnlyList<LigneHistorique>> HistoriqueAsync(NpgsqlConnection connexion, string nss,
        string rang, DateOnly aujourdhui, CancellationToken jeton)
    {
        // The left joins keep invoice lines whose drug or form is absent from the catalogue, and
        // those columns then read as null. The tie-break on num_fact keeps the order stable within
        // a single day.
        await using var commande = new NpgsqlCommand(
            "select f.num_fact, f.date_fact, d.num_enr, d.qte, d.duree_trait, d.posologie,\n       m.nom_com, m.dosage, m.unite, m.conditionnement, fo.libelle_court, m.nom_dci\n  from facture f\n  join detail_fact d on d.num_fact = f.num_fact\n  left join medicament m on m.num_enr = d.num_enr\n  left join forme fo on fo.code_forme = m.code_forme\n where f.num_assure = @n and f.rang_ad = @r\n order by f.date_fact desc, f.num_fact desc\n limit @plafond", connexion);
        commande.Parameters.AddWithValue("n", nss);
        commande.Parameters.AddWithValue("r", rang);
        commande.Parameters.AddWithValue("plafond", MaxLignesHistorique);
        var lignes = new List<LigneHistorique>();
        await using var lecteur = await commande.ExecuteReaderAsync(jeton).ConfigureAwait(false);
        while (await lecteur.ReadAsync(jeton).ConfigureAwait(false))
        {
            var date = DatesChifa.ReelleJour(DateOuNull(lecteur, 1));
            // A null treatment length becomes 0 days. A fractional decimal is truncated by the int
            // cast, so 7.9 becomes 7.
            var jours = lecteur.IsDBNull(4) ? 0 : (int)lecteur.GetDecimal(4);
            // Couverture du traitement a la date du jour.
            var couverture = CouvertureTraitement.Calculer(date, jours, aujourdhui);
            // The form label (column 10) is passed before the packaging (column 9), which matches
            // the parameter order Composer expects here and in LireMedicament.
            var nom = MedicamentChifa.Composer(Texte(lecteur, 6), Texte(lecteur, 7), Texte(lecteur, 8), Texte(lecteur, 10), Texte(lecteur, 9));
            var nomDci = Texte(lecteur, 11);
            lignes.Add(new LigneHistorique(
                NumFact: Texte(lecteur, 0) ?? "?",
                Date: date,
                Designation: nom.Length > 0 ? nom : "Médicament inconnu du catalogue",
                CodeCnas: Texte(lecteur, 2),
                Qte: lecteur.IsDBNull(3) ? 0m : lecteur.GetDecimal(3),
                DureeJours: jours,
                Posologie: MedicamentChifa.Recomposer(Texte(lecteur, 5)),
                CouvertureEtat: couverture.Etat.ToString(),
                CouvertureLibelle: couverture.Connue ? couverture.Libelle : null,
                CouvertureExplication: couverture.Connue ? couverture.Explication : null,
                EstInsuline: InsulineCnas.EstInsuline(nomDci)));
        }
        return lignes;
    }

    /// <summary>
    /// Reads columns by position: 0 number, 1 to 5 the name parts, 6 DCI, 7 tariff, 8 rate, 9
    /// reimbursable flag, 10 and 11 passed on as text. Every select that feeds it must keep this
    /// order.
    /// </summary>
    static MedicamentResume LireMedicament(System.Data.IDataRecord ligne)
    {
        var numEnr = Texte(ligne, 0) ?? "?";
        var nom = MedicamentChifa.Composer(Texte(ligne, 1), Texte(ligne, 2), Texte(ligne, 3), Texte(ligne, 5), Texte(ligne, 4));
        var dci = Texte(ligne, 6);
        var tarif = ligne.IsDBNull(7) ? (decimal?)null : ligne.GetDecimal(7);
        var taux = ligne.IsDBNull(8) ? (decimal?)null : ligne.GetDecimal(8);
        var remb = Texte(ligne, 9);
        // The drug counts as reimbursable only for "O" or "o". Any other value, including null,
        // gives false.
        return new(numEnr, nom, dci, tarif, taux, remb is "O" or "o", Texte(ligne, 10), Texte(ligne, 11));
    }

    /// <summary>
    /// Recherche d'un medicament du catalogue par nom de commerce ou DCI : au moins 3 caracteres
    /// significatifs, motif exact puis joker si rien n'est trouve, plafond de 40.
    /// </summary>
    public async Task<ResultatsCatalogue> ChercherMedicamentAsync(string texte, CancellationToken jeton)
    {
        // Fewer than three characters left after normalisation returns an empty result without
        // opening a connection.
        if (CatalogueChifa.Normaliser(texte).Length < 3)
            return new ResultatsCatalogue(Array.Empty<MedicamentResume>(), Tronquee: false, ParJoker: false);
        await using var connexion = await connexions.OuvrirAsync(jeton).ConfigureAwait(false);
        var liste = await ChercherAvecMotifAsync(connexion, CatalogueChifa.MotifExact(texte), jeton).ConfigureAwait(false);
        var parJoker = false;
        // The wildcard pattern is tried only when the exact pattern found nothing and JokerUtile
        // allows it. ParJoker is true only if that second query returned rows.
        if (liste.Count == 0 && CatalogueChifa.JokerUtile(texte))
        {
            liste = await ChercherAvecMotifAsync(connexion, CatalogueChifa.MotifJoker(texte), jeton).ConfigureAwait(false);
            parJoker = liste.Count > 0;
        }
        // 41 rows means at least one more match than the 40 shown, so the sentinel row is removed
        // and the result is flagged as truncated.
        var tronquee = liste.Count > 40;
        if (tronquee) liste.RemoveAt(liste.Count - 1);
        return new ResultatsCatalogue(liste, tronquee, parJoker);
    }

    static async Task<List<MedicamentResume>> ChercherAvecMotifAsync(NpgsqlConnection connexion, string motif, CancellationToken jeton)
    {
        // Both columns are uppercased before matching, so letters in the pattern must be uppercase
        // to match. The backslash is the LIKE escape character, so a literal % or _ must be
        // preceded by one.
        await using var commande = new NpgsqlCommand(
            "select m.num_enr, m.nom_com, m.dosage, m.unite, m.conditionnement, fo.libelle_court,\nm.nom_dci, m.tarif_ref, m.taux, m.remboursable, m.tableau, m.generic\n  from medicament m\n  left join forme fo on fo.code_forme = m.code_forme\n where upper(m.nom_com) like @motif escape '\\'\n    or upper(m.nom_dci) like @motif escape '\\'\n order by m.nom_com, m.dosage\n limit @plafond", connexion);
        commande.Parameters.AddWithValue("motif", motif);
        commande.Parameters.AddWithValue("plafond", 41);
        var liste = new List<MedicamentResume>();
        await using var lecteur = await commande.ExecuteReaderAsync(jeton).ConfigureAwait(false);
        while (await lecteur.ReadAsync(jeton).ConfigureAwait(false))
            liste.Add(LireMedicament(lecteur));
        return liste;
    }

    /// <summary>
    /// Fiche d'un medicament du catalogue, avec les medicaments de la meme DCI
    /// et le reste de la gamme du meme nom.
    /// </summary>
    public async Task<FicheMedicament?> FicheMedicamentAsync(string numEnr, CancellationToken jeton)
    {
        // An unknown registration number returns null after the first query, and no neighbour
        // queries are run.
        await using var connexion = await connexions.OuvrirAsync(jeton).ConfigureAwait(false);
        MedicamentResume medicament;
        string nomCom;
        await using (var commande = new NpgsqlCommand(
            @"select m.num_enr, m.nom_com, m.dosage, m.unite, m.conditionnement, fo.libelle_court,
m.nom_dci, m.tarif_ref, m.taux, m.remboursable, m.tableau, m.generic
  from medicament m
  left join forme fo on fo.code_forme = m.code_forme
 where m.num_enr = @num limit 1", connexion))
        {
            commande.Parameters.AddWithValue("num", numEnr);
            await using var lecteur = await commande.ExecuteReaderAsync(jeton).ConfigureAwait(false);
            if (!await lecteur.ReadAsync(jeton).ConfigureAwait(false)) return null;
            medicament = LireMedicament(lecteur);
            nomCom = Texte(lecteur, 1) ?? string.Empty;
        }

        // Tous les medicaments qui partagent la meme DCI. On exclut le medicament lui-meme.
        List<MedicamentResume> alternatives =
            medicament.Dci is { Length: > 0 } dci
                ? await VoisinsAsync(connexion, "where m.nom_dci = @dci and m.num_enr <> @num", jeton, cmd =>
                {
                    cmd.Parameters.AddWithValue("dci", dci);
                    cmd.Parameters.AddWithValue("num", numEnr);
                }).ConfigureAwait(false)
                : new List<MedicamentResume>();

        // Aussi le reste de la gamme (autre forme ou dosage), sur le nom de commerce seul : la
        // désignation composée porte aussi dosage, forme et conditionnement.
        List<MedicamentResume> meme_nom = nomCom.Length > 0
            ? await VoisinsAsync(connexion, "where m.nom_com = @nom and m.num_enr <> @num", jeton, cmd =>
            {
                cmd.Parameters.AddWithValue("nom", nomCom);
                cmd.Parameters.AddWithValue("num", numEnr);
            }).ConfigureAwait(false)
            : new List<MedicamentResume>();

        return new FicheMedicament(medicament, null, null, null, null, false, 0, null, meme_nom, alternatives, null);
    }

    /// <summary>
    /// Medicaments voisins d'un medicament (meme nom, ou meme DCI) : le nom seul
    /// ne dit pas la forme ni le dosage, donc la fiche les montre.
    /// </summary>
    static async Task<List<MedicamentResume>> VoisinsAsync(NpgsqlConnection connexion, string filtre,
        CancellationToken jeton, Action<NpgsqlCommand> parametres)
    {
        // The filter is pasted into the SQL text, while its values are bound through the callback.
        // The fixed limit of 20 has no sentinel row, so there is no truncation flag.
        // ColonnesMedicament must list columns in LireMedicament's order.
        await using var commande = new NpgsqlCommand($"select {ColonnesMedicament}\n  from medicament m\n  left join forme fo on fo.code_forme = m.code_forme\n{filtre}\n order by m.nom_com\n limit 20", connexion);
        // The callback must add every parameter the filter names before the command runs.
        parametres(commande);
        var liste = new List<MedicamentResume>();
        await using var lecteur = await commande.ExecuteReaderAsync(jeton).ConfigureAwait(false);
        while (await lecteur.ReadAsync(jeton).ConfigureAwait(false))
            liste.Add(LireMedicament(lecteur));
        return liste;
    }
}
