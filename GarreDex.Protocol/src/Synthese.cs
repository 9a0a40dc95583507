/*
 * Turns billing activity figures and alert lists into short written conclusions. Each conclusion
 * comes from its own static method, which returns null when the numbers do not support it.
 * SyntheseActivite.Construire calls its helpers in a fixed order on the measures and the billed
 * activity and keeps only the non-null results, so the output order is the call order; the trend
 * is added only when a current date is supplied. SyntheseAlertes.Construire does the same for an
 * alert summary, putting structural alerts before the dominant family. Thresholds live in
 * constants and static fields shared by the helpers, and each class formats percentages through a
 * private Part helper.
 */
using GarreDex.Protocol.Presentation;

namespace GarreDex.Protocol;

/// <summary>
/// Ce que les chiffres de l'officine disent au lieu de les contenir.
///
/// Chaque conclusion est <b>calculée</b> à partir de l'activité facturée et des
/// mesures de la base : montants, parts, écarts de prix. Certaines comparent deux
/// mesures entre elles (prix de la boîte, durée de traitement, poids dans le chiffre).
/// </summary>
public static class SyntheseActivite
{
    /// <summary>En dessous, le noyau de patients fidèles ne se mesure pas.</summary>
    public const int MinBeneficiairesPourFidelite = 20;

    /// <summary>En dessous, la courbe de concentration des produits n'a pas de sens.</summary>
    public const int MinProduitsPourConcentration = 20;

    /// <summary>En dessous de dix factures, il n'y a pas assez de jours pour qu'un jour se détache.</summary>
    public const int MinFacturesPourSemaine = 10;

    /// <summary>Trois mois comparés à trois mois : assez pour une tendance, pas pour un caprice.</summary>
    public const int MoisCompares = 3;

    /// <summary>
    /// Assemble les conclusions d'un poste. Une conclusion ne paraît que si les
    /// chiffres la soutiennent vraiment : l'absence de voix dit aussi quelque chose.
    /// </summary>
    public static IReadOnlyList<Conclusion> Construire(Activite activite,
        MesuresOfficine mesures, DateOnly? aujourdhui = null)
    {
        // Returns an empty list rather than null when mesures is missing, so callers can iterate
        // the result on every path. activite may still be null, because each helper that reads it
        // guards with ?. or an explicit null check.
        var conclusions = new List<Conclusion>();
        if (mesures is null) return conclusions;

        // Each helper is tried independently. A null result drops that conclusion, and the
        // position in this sequence fixes where a conclusion appears in the returned list.
        var fidelite = Fidelite(mesures);
        if (fidelite is not null) conclusions.Add(fidelite);

        var concentration = Concentration(mesures);
        if (concentration is not null) conclusions.Add(concentration);

        var chroniques = Chroniques(mesures);
        if (chroniques is not null) conclusions.Add(chroniques);

        var majoration = Majoration(mesures);
        if (majoration is not null) conclusions.Add(majoration);

        var semaine = Semaine(mesures);
        if (semaine is not null) conclusions.Add(semaine);

        // From here on the helpers read activite. Ordonnance still needs mesures for its line
        // average and uses activite only for the optional value per line.
        var ordonnance = Ordonnance(activite, mesures);
        if (ordonnance is not null) conclusions.Add(ordonnance);

        var specialite = SpecialiteQuiPese(activite);
        if (specialite is not null) conclusions.Add(specialite);

        var produit = ProduitQuiPese(activite);
        if (produit is not null) conclusions.Add(produit);

        var cherPeuServi = ProduitRareEtLourd(activite);
        if (cherPeuServi is not null) conclusions.Add(cherPeuServi);

        // Without a reference date the current month cannot be excluded, so the trend is skipped
        // entirely.
        if (aujourdhui is DateOnly jour)
        {
            var tendance = Tendance(activite, jour);
            if (tendance is not null) conclusions.Add(tendance);
        }

        return conclusions;
    }

    /// <summary>
    /// Les trois derniers mois facturés comparés aux trois d'avant, le mois en cours
    /// exclu. En dessous de quinze pour cent d'écart, il n'y a rien à dire.
    /// À la hausse comme à la baisse. Le détail mois par mois est affiché juste en dessous.
    /// </summary>
    public static Conclusion Tendance(Activite activite, DateOnly aujourdhui)
    {
        var mois = activite?.ParMois;
        if (mois is null || mois.Count <= 0) return null;

        // Le mois en cours est exclu : incomplet, il ferait croire à une chute.
        var enCours = $"{aujourdhui.Year:D4}-{aujourdhui.Month:D2}";
        // Months with no invoices are dropped before the windows are cut, so a gap shifts older
        // months into the comparison instead of counting as zero. The current month is removed by
        // matching its year-month label built just above.
        var mesMois = mois.Where(m => m.Nombre > 0)
            .Where(m => !string.Equals(m.Libelle, enCours, StringComparison.Ordinal))
            .ToList();

        // Six usable months are needed: three recent and three earlier. The list is cut in its
        // given order, so ParMois is read as newest first, and Fenetre relies on the same
        // ordering.
        if (mesMois.Count < MoisCompares * 2) return null;

        var recent = mesMois.Take(MoisCompares).ToList();
        var avant = mesMois.Skip(MoisCompares).Take(MoisCompares).ToList();

        var nbRecent = recent.Sum(m => m.Nombre);
        var nbAvant = avant.Sum(m => m.Nombre);
        // A zero total for the earlier window cannot give a percentage, so no conclusion.
        if (nbAvant <= 0) return null;

        // Example: 130 invoices in the recent window against 100 before gives (130 − 100) / 100 ×
        // 100 = 30 %, shown as a rise. 110 against 100 gives 10 %, which is under 15, so the
        // method returns null.
        var pct = (decimal)(nbRecent - nbAvant) / nbAvant * 100m;
        if (Math.Abs(pct) < VariationNotable) return null;

        var enHausse = pct > 0;
        var fenetreRecente = Fenetre(recent);
        var fenetreAvant = Fenetre(avant);

        var texte = $"{fenetreRecente} : {Accord.Nom(nbRecent, "facture")} pour " +
            $"{Formats.DinarsRonds(recent.Sum(m => m.Montant))}. Les trois mois facturés " +
            $"d'avant ({fenetreAvant}) : {avant.Sum(m => m.Nombre)} pour " +
            $"{Formats.DinarsRonds(avant.Sum(m => m.Montant))}. Soit {Part(Math.Abs(pct))} de " +
            $"{(enHausse ? "plus" : "moins")}.";

        // Only a fall gets explanatory detail, pointing at the monthly breakdown and warning that
        // a month without billing reads as a slump.
        var detail = enHausse
            ? null
            : "Le détail mois par mois est juste en dessous : il dit lequel a décroché. Ce compte " +
              "est celui des factures CHIFA, pas celui des clients — un mois où le poste n'a pas " +
              "facturé se lit ici comme un mois creux.";

        // The style key follows the direction: M3Primary for a rise, M3Avertissement for a fall.
        return new Conclusion(
            enHausse ? "Votre activité facturée monte" : "Votre activité facturée baisse",
            texte,
            detail,
            enHausse ? "M3Primary" : "M3Avertissement",
            "concentration");
    }

    /// <summary>
    /// «&#160;mai 2026 à juillet 2026&#160;» quand la fenêtre couvre plusieurs mois,
    /// «&#160;mai 2026&#160;» quand début et fin se confondent.
    /// </summary>
    static string Fenetre(IReadOnlyList<LigneActivite> mois)
    {
        // The window is newest first, so the last entry gives the start month and the first entry
        // the end. With a single month both format to the same text, and only one is printed.
        var debut = Formats.MoisLong(mois[^1].Libelle);
        var fin = Formats.MoisLong(mois[0].Libelle);
        return string.Equals(debut, fin, StringComparison.Ordinal) ? debut : $"{debut} à {fin}";
    }

    public static Conclusion Fidelite(MesuresOfficine m)
    {
        // Below twenty patients no fidelity conclusion is produced.
        if (m.PatientsServis < MinBeneficiairesPourFidelite) return null;
        // The core size is the 10 % of patients, rounded half away from zero: 47 patients give
        // 4.7, shown as about 5 people.
        var noyau = (int)Math.Round(m.PatientsServis / 10m,
            MidpointRounding.AwayFromZero);
        // When 60 % or more came only once, the conclusion switches to the warning style, and the
        // detail adds the patients who have not come back.
        var peuSontReparti = m.PartPatientsUneFois >= PassageEleve;
        return new Conclusion(
            "Votre activité tient à peu de monde",
            $"{Accord.Nom(m.PatientsServis, "bénéficiaire")} {Accord.Mot(m.PatientsServis, "servi")}{Depuis(m)}. " +
            $"{Part(m.PartPatientsUneFois)} ne sont venus qu'une seule fois, et les 10 % les " +
            $"plus fidèles — environ {Accord.Nom(noyau, "personne")} — font {Part(m.PartDixPourCentFideles)} " +
            $"de ce que vous servez.",
            peuSontReparti
                ? "Ce noyau est ce que vous avez de plus précieux, et c'est lui qui part le plus " +
                  "discrètement. L'écran Renouvellements dit lesquels arrivent à terme cette semaine " +
                  "et lesquels ne sont pas repassés."
                : "Ce noyau est ce que vous avez de plus précieux. L'écran Renouvellements dit " +
                  "lesquels arrivent à terme cette semaine.",
            peuSontReparti ? "M3Avertissement" : "M3Primary",
            "fidelite");
    }

    public static Conclusion Concentration(MesuresOfficine m)
    {
        // Needs at least twenty distinct products and a positive top-20 share. At 30 % or more
        // (ConcentrationForte) the top twenty are presented as carrying the business; below that,
        // the activity is described as scattered. The top-100 share is quoted only once there are
        // at least 100 products.
        if (m.ProduitsDistincts < MinProduitsPourConcentration || m.PartTop20 <= 0m) return null;
        var concentre = m.PartTop20 >= ConcentrationForte;
        return new Conclusion(
            concentre ? "Vingt produits font l'essentiel" : "Votre activité est très dispersée",
            $"Vous avez servi {Accord.Nom(m.ProduitsDistincts, "produit")} {Accord.Mot(m.ProduitsDistincts, "différent")}" +
            $"{Depuis(m)}. Les 20 premiers font {Part(m.PartTop20)} de la valeur servie" +
            (m.ProduitsDistincts >= 100
                ? $", les 100 premiers {Part(m.PartTop100)}."
                : "."),
            concentre
                ? "Ce sont ces vingt-là qui ne doivent jamais manquer : une rupture sur l'un d'eux " +
                  "coûte plus qu'une rupture sur cent autres. L'écran Activité les classe."
                : "Aucun petit groupe ne porte votre chiffre : surveiller une liste courte ne suffira " +
                  "pas, c'est la disponibilité générale qui compte.",
            "M3Primary",
            "concentration");
    }

    public static Conclusion Chroniques(MesuresOfficine m)
    {
        // A zero share yields nothing. At ChroniquesDominantes (40 %) or above, long treatments
        // are presented as the base of the business; below it, as a minority.
        if (m.PartOrdonnancesChroniques <= 0m) return null;
        var dominantes = m.PartOrdonnancesChroniques >= ChroniquesDominantes;
        return new Conclusion(
            dominantes ? "Vous vivez de vos chroniques" : "Les traitements longs restent minoritaires",
            $"{Part(m.PartOrdonnancesChroniques)} de vos ordonnances portent un traitement " +
            $"de 60 jours ou plus{Depuis(m)}.",
            dominantes
                ? "Ces patients-là reviennent à date connue : leur durée de traitement est inscrite " +
                  "sur chaque ligne. C'est exactement ce que l'écran Renouvellements exploite."
                : "L'essentiel de vos ordonnances est ponctuel : votre chiffre dépend du passage, " +
                  "donc de la disponibilité immédiate plus que du suivi.",
            "M3Primary",
            "renouvellements");
    }

    public static Conclusion Majoration(MesuresOfficine m)
    {
        // Any positive majoration share produces the conclusion, and its wording does not vary
        // with the size of the share.
        if (m.PartMajoration <= 0m) return null;
        return new Conclusion(
            "La majoration n'est pas un détail",
            $"Elle représente {Part(m.PartMajoration)} de ce que la CNAS vous paie" +
            $"{Depuis(m)} — part caisse, majoration et FAE réunies.",
            "Elle tombe dès qu'une ligne de l'ordonnance dépasse son tarif de référence, ou n'en a " +
            "pas. Le catalogue de l'app donne le tarif de référence de chaque code CNAS : c'est là " +
            "qu'on le vérifie avant de servir.",
            "M3Primary",
            "paiement");
    }

    public static Conclusion Semaine(MesuresOfficine m)
    {
        var parJour = m.ParJourSemaine;
        if (parJour is null || parJour.Count <= 0) return null;
        // Peak and low are found by sorting on the count. LINQ ordering is stable, so ties go to
        // the day that comes first in ParJourSemaine.
        var pointe = parJour.OrderByDescending(j => j.Nombre).First();
        var creux = parJour.OrderBy(j => j.Nombre).First();
        // Fewer than ten invoices on the busiest day gives no conclusion; this also keeps the
        // division below away from zero.
        if (pointe.Nombre < MinFacturesPourSemaine) return null;
        // The low day as a percentage of the peak: 18 on the low day against 40 on the peak gives
        // 45 %. That is at or under JourCreux (50 %), so the detail advises staffing the peak day
        // and moving back-office work to the low day.
        var ecart = 100m * creux.Nombre / pointe.Nombre;
        var seResserre = ecart <= JourCreux;
        return new Conclusion(
            "Votre semaine se joue le " + pointe.Libelle.ToLowerInvariant(),
            $"{pointe.Libelle} : {Accord.Nom(pointe.Nombre, "facture")}. " +
            $"{creux.Libelle} : {creux.Nombre}, soit {Part(ecart)} du jour le plus chargé.",
            seResserre
                ? $"Mettez du monde au comptoir le {pointe.Libelle.ToLowerInvariant()}, et placez " +
                  $"ce qui se fait sans client — réceptions, rangement, inventaire — le " +
                  $"{creux.Libelle.ToLowerInvariant()}."
                : "La charge est répartie : aucun jour ne justifie à lui seul de renforcer ou " +
                  "d'alléger le comptoir.",
            "M3Primary",
            "anciennete");
    }

    public static Conclusion Ordonnance(Activite activite, MesuresOfficine m)
    {
        // No conclusion without a positive average of lines per prescription.
        if (m.LignesParOrdonnance <= 0m) return null;
        // The average value per line is appended only when the activity totals are present and
        // positive, which also keeps the division off zero.
        var valeurLigne = activite is not null && activite.ToutesDelivrances > 0
                   && activite.ToutMontantServi > 0m
            ? $" Chaque ligne servie pèse en moyenne " +
              $"{Formats.DinarsRonds(activite.ToutMontantServi / activite.ToutesDelivrances)}."
            : string.Empty;
        // The title uses the average rounded half away from zero, so 2.5 lines become 3, while the
        // text keeps one decimal.
        var lignes = (int)Math.Round(m.LignesParOrdonnance, MidpointRounding.AwayFromZero);
        return new Conclusion(
            "Une ordonnance, c'est " + Accord.Nom(lignes, "ligne"),
            $"{Formats.Nombre(m.LignesParOrdonnance, 1)} {Accord.Mot(m.LignesParOrdonnance, "ligne")} en " +
            $"moyenne par ordonnance{Depuis(m)}.{valeurLigne}",
            null,
            "M3OnSurfaceVariant",
            "ordonnances");
    }

    /// <summary>
    /// « depuis le … » dit jusqu'où remontent les mesures : sans lui, un poste
    /// de 80 factures lit la même page qu'un poste de vingt ans.
    /// </summary>
    static string Depuis(MesuresOfficine m) =>
        m.Depuis is DateOnly depuis ? " depuis le " + Formats.Jour(depuis) : string.Empty;

    /// <summary>
    /// La spécialité dont les ordonnances rapportent le plus, face à celle qui en
    /// envoie le plus. La conclusion ne paraît que si une ordonnance de la première
    /// vaut davantage qu'une ordonnance de la seconde.
    /// </summary>
    public static Conclusion SpecialiteQuiPese(Activite activite)
    {
        var prescripteurs = activite?.TopSpecialitesParMontant;
        // Both rankings must be present, and only their first entries are compared.
        if (prescripteurs is null || prescripteurs.Count <= 0) return null;
        var parNombre = activite.TopSpecialites;
        if (parNombre is null || parNombre.Count <= 0) return null;

        var riche = prescripteurs[0];
        var frequente = parNombre[0];
        // When the same specialty, matched on Detail, leads both rankings, there is nothing to
        // contrast.
        if (string.Equals(riche.Detail, frequente.Detail, StringComparison.Ordinal)) return null;
        if (riche.Nombre <= 0 || frequente.Nombre <= 0) return null;

        // Example: 40 prescriptions for 120 000 give 3 000 each, against 200 for 300 000 at 1 500
        // each. Since 3 000 exceeds 1 500, the conclusion is shown; an equal or lower value per
        // prescription returns null.
        var prixRiche = riche.Montant / riche.Nombre;
        var prixFrequente = frequente.Montant / frequente.Nombre;
        if (prixRiche <= prixFrequente) return null;

        return new Conclusion(
            "Une ordonnance " + Elision.De(riche.Libelle.ToLowerInvariant()) + " en vaut plusieurs",
            $"{riche.Libelle} vous envoie {Accord.Nom(riche.Nombre, "ordonnance")} et rapporte " +
            $"{Formats.DinarsRonds(riche.Montant)}, là où {frequente.Libelle.ToLowerInvariant()} " +
            $"en envoie {frequente.Nombre} pour {Formats.DinarsRonds(frequente.Montant)} : " +
            $"{Formats.DinarsRonds(prixRiche)} l'ordonnance contre {Formats.DinarsRonds(prixFrequente)}.",
            "Ce sont les ordonnances qu'il ne faut pas renvoyer faute d'une boîte. Les produits " +
            "qu'elles portent méritent d'être tenus en rayon même quand ils tournent lentement.",
            "M3Avertissement",
            "ordonnances");
    }

    /// <summary>
    /// Le produit que l'officine délivre le plus contre le produit qui lui rapporte
    /// le plus. Les deux n'ont généralement pas le même prix à la boîte : il faut
    /// les dire l'un près de l'autre.
    /// </summary>
    public static Conclusion ProduitQuiPese(Activite activite)
    {
        var parMontant = activite?.TopMedicamentsParMontant;
        if (parMontant is null || parMontant.Count <= 0) return null;
        var parNombre = activite.TopMedicaments;
        if (parNombre is null || parNombre.Count <= 0) return null;

        var riche = parMontant[0];
        var frequent = parNombre[0];
        // If one product leads both rankings there is no contrast. MemeProduit falls back to the
        // label when either identifier is missing.
        if (MemeProduit(riche, frequent)) return null;
        if (riche.Nombre <= 0 || frequent.Nombre <= 0) return null;

        var prixRiche = riche.Montant / riche.Nombre;
        var prixFrequent = frequent.Montant / frequent.Nombre;
        // Checks whether the value leader appears anywhere in the count ranking; when it does not,
        // an extra sentence is added to the text.
        var richeInconnu = !parNombre.Any(l => MemeProduit(l, riche));

        var texte = $"{frequent.Libelle} est ce que vous servez le plus : " +
            $"{Accord.Nom(frequent.Nombre, "délivrance")} pour " +
            $"{Formats.DinarsRonds(frequent.Montant)} de valeur servie, soit " +
            $"{Formats.DinarsRonds(prixFrequent)} la boîte. Mais c'est {riche.Libelle} qui pèse le " +
            $"plus : {Accord.Nom(riche.Nombre, "délivrance")} pour {Formats.DinarsRonds(riche.Montant)}, " +
            $"soit {Formats.DinarsRonds(prixRiche)} la boîte.";
        if (richeInconnu) texte += " Il ne figure même pas parmi les quinze produits les plus servis.";

        string detail = null;
        // The stock detail appears only when the value leader's price per box is at least
        // EcartPrixNotable (2) times the other's: 1 200 against 250 gives 4.8, so the detail is
        // added. The prixFrequent check keeps the ratio from dividing by zero.
        if (prixFrequent > 0m && prixRiche / prixFrequent >= EcartPrixNotable)
            detail = $"À nombre de boîtes égal, une rupture sur {riche.Libelle} retire " +
                $"{Formats.Nombre(prixRiche / prixFrequent, 1)} fois plus de chiffre qu'une rupture " +
                $"sur {frequent.Libelle}. Les deux ne méritent pas la même surveillance de stock.";

        return new Conclusion(
            "Ce que vous servez le plus n'est pas ce qui pèse le plus",
            texte,
            detail,
            "M3Avertissement",
            "rupture");
    }

    /// <summary>
    /// Un produit absent des quinze plus servis dont le prix à la boîte vaut au moins
    /// deux fois la médiane de ces quinze : peu de boîtes, beaucoup d'argent.
    /// </summary>
    public static Conclusion ProduitRareEtLourd(Activite activite)
    {
        var parMontant = activite?.TopMedicamentsParMontant;
        // At least two value-ranked entries are needed, because the first one is skipped below and
        // so the overall value leader is never chosen here.
        if (parMontant is null || parMontant.Count <= 1) return null;
        var parNombre = activite.TopMedicaments;
        if (parNombre is null || parNombre.Count <= 0) return null;

        // Premier du classement en chiffre absent des quinze plus servis ET d'un
        // prix qui peut se dire. Une ligne sans boîte ne donne pas de prix à la boîte
        // et ne doit ni fonder la conclusion ni servir de référence.
        var riche = parMontant.Skip(1).FirstOrDefault(l => l.Nombre > 0
            && !parNombre.Any(n => MemeProduit(n, l)));
        // Null when no value-ranked product after the first is both sold at least once and absent
        // from the count ranking.
        if (riche is null) return null;

        // The division cannot hit zero, because the selection above required a positive count.
        var prixRiche = riche.Montant / riche.Nombre;
        // Médiane des prix des quinze produits les plus servis — un prix courant,
        // pas un plancher : une boîte des mieux payées n'écrase pas le comparatif.
        var prix = parNombre.Where(l => l.Nombre > 0)
            .Select(l => l.Montant / l.Nombre)
            .OrderBy(v => v)
            .ToList();
        // If every entry in the count ranking has zero boxes, there is no reference price.
        if (prix.Count == 0) return null;
        // Takes the element at index Count / 2 of the sorted prices. With 15 prices it is the
        // eighth; with 4 prices it is the third smallest, so an even count takes the upper of the
        // two middle values.
        var mediane = prix[prix.Count / 2];
        // The product must cost at least EcartPrixNotable times that reference per box: 900
        // against 300 gives 3, so the conclusion is shown; 500 against 300 gives about 1.7, so it
        // is not.
        if (mediane <= 0m || prixRiche / mediane < EcartPrixNotable) return null;

        return new Conclusion(
            "Quelques boîtes font beaucoup d'argent",
            $"{riche.Libelle} n'est pas parmi les quinze produits les plus servis — " +
            $"{Accord.Nom(riche.Nombre, "délivrance")} — et pèse pourtant " +
            $"{Formats.DinarsRonds(riche.Montant)} de valeur servie, soit " +
            $"{Formats.DinarsRonds(prixRiche)} la boîte, contre " +
            $"{Formats.DinarsRonds(mediane)} pour la médiane des quinze plus servis.",
            "Un produit de ce prix n'est pas un produit qu'on dépanne : l'avoir ou ne pas l'avoir " +
            "se voit dans le chiffre du mois.",
            "M3Avertissement",
            "paiement");
    }

    /// <summary>
    /// Deux lignes représentent le même produit quand leurs identifiants produit
    /// concordent. Sans identifiant, on se replie sur le libellé.
    /// </summary>
    static bool MemeProduit(LigneActivite a, LigneActivite b) => string.IsNullOrEmpty(a.Detail) ||
        string.IsNullOrEmpty(b.Detail) ? string.Equals(a.Libelle, b.Libelle, StringComparison.Ordinal) :
        string.Equals(a.Detail, b.Detail, StringComparison.Ordinal);

    /// <summary>
    /// Formats a percentage with one decimal, followed by a space and the percent sign.
    /// </summary>
    static string Part(decimal pourcent) => Formats.Nombre(pourcent, 1) + " %";

    /// <summary>
    /// Threshold, in percent of value served by the top twenty products, that Concentration uses to
    /// choose between concentrated and scattered.
    /// </summary>
    public static readonly decimal ConcentrationForte = 30m;
    public static readonly decimal PassageEleve = 60m;
    /// <summary>
    /// Share of long-treatment prescriptions, in percent, from which Chroniques calls them
    /// dominant.
    /// </summary>
    public static readonly decimal ChroniquesDominantes = 40m;
    /// <summary>
    /// A low day at or under this percentage of the peak day triggers the staffing advice in
    /// Semaine.
    /// </summary>
    public static readonly decimal JourCreux = 50m;
    /// <summary>
    /// Price-per-box ratio that both ProduitQuiPese and ProduitRareEtLourd compare against.
    /// </summary>
    public static readonly decimal EcartPrixNotable = 2m;
    public static readonly decimal VariationNotable = 15m;
}

/// <summary>
/// Ce que les files d'alertes disent au lieu de les contenir.
/// </summary>
public static class SyntheseAlertes
{
    /// <summary>En dessous de cinq alertes, la liste se lit alerte par alerte.</summary>
    public const int ListeLongue = 5;

    /// <summary>
    /// La moitié des alertes dans une même famille.
    /// </summary>
    public static readonly decimal FamilleDominante = 50m;

    /// <summary>
    /// Types d'alertes qui disent l'état du poste plutôt que le travail du jour.
    /// </summary>
    public static readonly IReadOnlyList<string> TypesStructurels =
        new[] { "base-ouverte", "annuaire-non-sauvegarde", "poste-muet" };

    /// <summary>
    /// Returns an empty list for a null summary. Structural alerts come before the dominant family
    /// in the result.
    /// </summary>
    public static IReadOnlyList<Conclusion> Construire(AlertesResume resume)
    {
        var conclusions = new List<Conclusion>();
        if (resume is null) return conclusions;

        var structurelles = PasUneAlerteDuJour(resume);
        if (structurelles is not null) conclusions.Add(structurelles);

        var uneCause = UneSeuleCause(resume);
        if (uneCause is not null) conclusions.Add(uneCause);

        return conclusions;
    }

    /// <summary>
    /// Au moins la moitié d'une liste longue dans une même famille : la liste se
    /// traite famille par famille, pas alerte par alerte.
    /// </summary>
    public static Conclusion UneSeuleCause(AlertesResume resume)
    {
        var alertes = resume?.Alertes;
        // Empty lists, and lists shorter than ListeLongue, are read alert by alert, so no
        // conclusion.
        if (alertes is null || alertes.Count <= 0) return null;
        if (alertes.Count < ListeLongue) return null;

        // Alerts are grouped by Type with ordinal comparison. When two families tie for size, the
        // stable sort keeps the one whose first alert comes earlier in the list.
        var familles = alertes.GroupBy(a => a.Type, StringComparer.Ordinal);
        var dominante = familles.OrderByDescending(g => g.Count()).First();
        // Example: 5 of 8 alerts in one family give 62.5 %. Exactly 4 of 8 gives 50 % and still
        // passes, since only a share below FamilleDominante is rejected.
        var part = (decimal)dominante.Count() / alertes.Count * 100m;
        if (part < FamilleDominante) return null;
        if (alertes.Count < 2) return null;

        // The family label comes from TextesAlertes. An unknown or empty label drops the
        // conclusion rather than printing a blank.
        var famille = TextesAlertes.Famille(dominante.Key);
        if (famille is null || famille.Length <= 0) return null;

        // The icon key becomes the last Conclusion argument, with the generic key replaced by
        // attente. The detail is the text from OuAgir, which is null for families no screen
        // handles.
        var icone = TextesAlertes.CleIcone(dominante.Key);
        return new Conclusion(
            "Ce n'est qu'un seul sujet",
            $"Sur vos {Accord.Nom(alertes.Count, "alerte")}, " +
            $"{dominante.Count()} {Accord.Mot(dominante.Count(), "est", "sont")} des {famille} — {Part(part)}. " +
            "Les traiter, c'est traiter presque toute la liste.",
            OuAgir(dominante.Key),
            "M3Avertissement",
            icone == "generique" ? "attente" : icone);
    }

    /// <summary>
    /// Les alertes qui ne partiront pas en traitant la liste : elles disent l'état
    /// du poste. Une seule par type, parmi les types structurels.
    /// </summary>
    public static Conclusion PasUneAlerteDuJour(AlertesResume resume)
    {
        var alertes = resume?.Alertes;
        if (alertes is null || alertes.Count <= 0) return null;

        // Keeps only alerts whose Type is one of the three structural types, and only the first
        // alert of each type in list order, so the result holds at most three entries.
        var premiers = alertes.Where(a => TypesStructurels.Contains(a.Type, StringComparer.Ordinal))
            .GroupBy(a => a.Type, StringComparer.Ordinal)
            .Select(g => g.First())
            .ToList();
        if (premiers.Count == 0) return null;

        // Each title loses its trailing periods and gets exactly one back, and the titles are
        // joined with spaces before the explanation.
        var titres = string.Join(" ", premiers.Select(a => a.Titre.TrimEnd('.') + "."));
        // Title, text and detail switch between singular and plural on this count. In this method
        // the style is always M3Error and the last key is always base-ouverte.
        var une = premiers.Count == 1;
        var texte = une
            ? "Celle-là ne partira pas en traitant la liste : elle dit l'état du poste, " +
              "pas ce qu'il reste à faire."
            : "Celles-là ne partiront pas en traitant la liste : elles disent l'état du poste, " +
              "pas ce qu'il reste à faire.";

        return new Conclusion(
            une
                ? "Une de vos alertes n'est pas du travail du jour"
                : $"{premiers.Count} de vos alertes ne sont pas du travail du jour",
            titres + " " + texte,
            une
                ? "À régler une fois, et elle cesse de revenir tous les jours."
                : "À régler une fois, et elles cessent de revenir tous les jours.",
            "M3Error",
            "base-ouverte");
    }

    /// <summary>
    /// Où agir pour une famille d'alertes ; rien quand aucun écran ne la règle.
    /// </summary>
    static string OuAgir(string type) => type switch
    {
        "creance-agee" =>
            "L'écran Créances les classe par ancienneté, et dit lesquelles la CNAS confirme " +
            "ne pas avoir payées — celles-là se réclament numéro par numéro.",
        "bordereau-paye" =>
            "L'écran Créances dit lesquels sont réglés : c'est autant de moins à surveiller.",
        "avis-cm" or "cm-sans-reponse" =>
            "L'écran Contrôle médical les reprend une par une, avec ce que la caisse a coupé.",
        "droits-expirent" =>
            "Ce sont des patients à prévenir avant qu'ils ne se présentent, pas après.",
        _ => null,
    };

    /// <summary>
    /// Same formatting as in SyntheseActivite: one decimal, a space and the percent sign.
    /// </summary>
    static string Part(decimal pourcent) => Formats.Nombre(pourcent, 1) + " %";
}
