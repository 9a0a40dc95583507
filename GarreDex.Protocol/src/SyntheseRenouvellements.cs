/*
 * Turns a ResumeRenouvellements into at most five Conclusion records, each holding a title, body,
 * action text, colour key and icon key. Construire calls Semaine, Retards, Traine, ProduitDominant
 * and Joignables in that fixed order and keeps every non-null result, so the display order is the
 * call order. The helpers read only the summary: TotalAVenir and AVenir for upcoming patients, and
 * TotalEnRetard, EnRetard and ValeurEnRetard for late ones. The listed EnRetard may hold fewer
 * entries than TotalEnRetard, which Traine refuses and the scope wording announces. Shares are
 * computed in decimal so a threshold comparison is exact.
 */
using GarreDex.Protocol.Presentation;

namespace GarreDex.Protocol;

/// <summary>
/// Synthèse des renouvellements — ce que l'analyse permet de <em>conclure</em>
/// après avoir <em>décrit</em>.
///
/// L'énumération des retards et des à-venir (<see cref="ResumeRenouvellements"/>)
/// est descriptive : elle dit qui attend et qui traîne. Cette couche-ci produit
/// des conclusions <em>opérationnelles</em> : chacune répond à « qu'est-ce que
/// ça veut dire en un geste, ici ? ».
///
/// <para><b>Cinq conclusions, jamais plus :</b>
/// <list type="number">
///   <item><description>Le volume de la semaine : combien arrivent au bout de
///   leur traitement dans la fenêtre (<b>M3Primary</b>).</description></item>
///   <item><description>Les patients qui ne sont pas repassés, avec leur part
///   quand ils sont plus nombreux que les à-venir (<b>M3Avertissement</b>,
///   sinon neutre).</description></item>
///   <item><description>Les retards installés : la part de ceux qui dépassent
///   <see cref="RetardInstalle"/> jours, dès qu'elle atteint
///   <see cref="PartTrancheVieilleForte"/> % (<b>M3Error</b>).</description></item>
///   <item><description>Le produit récurrent : si une même désignation revient
///   chez au moins <see cref="PatientsProduitNotable"/> patients en retard, elle
///   est citée une fois (<b>M3Avertissement</b>).</description></item>
///   <item><description>Les joignables : combien des retards ont un téléphone
///   (<b>M3Primary</b> à partir de <see cref="PartJoignablesFaible"/> %,
///   <b>M3Avertissement</b> en-deçà).</description></item>
/// </list></para>
///
/// <para><b>Exposé en pure fonction.</b> Toute la logique vit dans
/// <see cref="Construire"/> → <see cref="Semaine"/> / <see cref="Retards"/> /
/// <see cref="Traine"/> / <see cref="ProduitDominant"/> / <see cref="Joignables"/>,
/// ce qui permet de tester chaque conclusion isolément. Les parts sont calculées
/// en décimal pour trancher pile sur un seuil.</para>
/// </summary>
public static class SyntheseRenouvellements
{
    /// <summary>Nombre de jours de retard à partir duquel un retard est dit installé.</summary>
    public const int RetardInstalle = 15;

    /// <summary>Nombre de patients en retard à partir duquel un produit commun est cité.</summary>
    public const int PatientsProduitNotable = 5;

    /// <summary>Part (en %) des retards installés à partir de laquelle la conclusion est donnée.</summary>
    public const decimal PartTrancheVieilleForte = 30m;

    /// <summary>Part (en %) de patients joignables en-deçà de laquelle la conclusion avertit.</summary>
    public const decimal PartJoignablesFaible = 50m;

    /// <summary>
    /// Les conclusions du résumé, dans l'ordre où elles s'affichent ; une liste
    /// vide si le résumé est absent.
    /// </summary>
    public static IReadOnlyList<Conclusion> Construire(ResumeRenouvellements resume)
    {
        var conclusions = new List<Conclusion>();

        // A null summary gives an empty list. The public helpers dereference r without checking it
        // themselves.
        if (resume is null)
            return conclusions;

        var semaine = Semaine(resume);
        if (semaine is not null)
            conclusions.Add(semaine);

        var retards = Retards(resume);
        if (retards is not null)
            conclusions.Add(retards);

        var traine = Traine(resume);
        if (traine is not null)
            conclusions.Add(traine);

        var produit = ProduitDominant(resume);
        if (produit is not null)
            conclusions.Add(produit);

        var joignables = Joignables(resume);
        if (joignables is not null)
            conclusions.Add(joignables);

        return conclusions;
    }

    /// <summary>
    /// Le volume de la fenêtre à venir : combien de patients arrivent au bout de
    /// leur traitement, dont combien dès aujourd'hui, et ce que pesaient leurs
    /// dernières ordonnances. Rien quand personne n'est attendu.
    /// </summary>
    public static Conclusion? Semaine(ResumeRenouvellements r)
    {
        if (r.TotalAVenir <= 0)
            return null;

        // The amount and the count of patients due today (Jours == 0) come from the listed AVenir
        // entries, while the title uses TotalAVenir.
        var montant = r.AVenir.Sum(p => p.Valeur);
        var dAujourdhui = r.AVenir.Count(p => p.Jours == 0);

        var titre = r.TotalAVenir == 1
            ? "Un patient arrive au bout de son traitement"
            : $"{r.TotalAVenir} patients arrivent au bout de leur traitement";

        // The "dont … dès aujourd'hui" clause is added only when someone is due today. The amount
        // sentence is added only when the summed value is positive; otherwise the body just ends
        // with a period.
        var corps = $"Dans les 7 jours à partir du {Formats.Jour(r.Jour)}"
            + (dAujourdhui > 0 ? $", dont {dAujourdhui} dès aujourd'hui" : string.Empty)
            + (montant > 0m
                ? ". Leurs dernières ordonnances pesaient " + Formats.DinarsRonds(montant) +
                  " — un ordre de grandeur de ce qui est en jeu, pas une prévision."
                : ".");

        // Green colour key; the icon key "attendu" is resolved to a glyph by Icones.ParCle.
        return new Conclusion(titre, corps, "Ce sont eux qu'on peut encore servir sans rien perdre : une boîte tenue de côté, ou un mot au comptoir, suffit à ne pas les voir partir ailleurs.", ClesCouleurs.Bon, "attendu");
    }

    /// <summary>
    /// Les retards qui ne sont <em>pas</em> revenus : leur traitement est
    /// fini depuis au moins un jour, et aucune délivrance n'a suivi.
    ///
    /// <para>« Pas revenu » ne dit pas « satisfait » : un patient absent des
    /// délivrances de l'officine est soit sans traitement, soit servi par un
    /// confrère. C'est un point de relance, pas un constat. La part n'est citée,
    /// et la couleur d'avertissement donnée, que lorsque les retards sont plus
    /// nombreux que les à-venir.</para>
    /// </summary>
    public static Conclusion? Retards(ResumeRenouvellements r)
    {
        if (r.TotalEnRetard <= 0)
            return null;

        // The share is cited only when at least one upcoming patient exists and late patients
        // outnumber them. With TotalAVenir at 0, the late patients are never called the majority,
        // and the colour stays neutral.
        var majoritaires = r.TotalAVenir > 0 && r.TotalEnRetard > r.TotalAVenir;
        // Worked case: 6 late and 4 upcoming gives 100 × 6 / 10 = 60, so the body reads "soit 60 %
        // des patients de cet écran".
        var part = 100m * r.TotalEnRetard / (r.TotalEnRetard + r.TotalAVenir);

        var titre = r.TotalEnRetard == 1
            ? "Un patient n'est pas repassé"
            : $"{r.TotalEnRetard} patients ne sont pas repassés";

        var corps = "Leur traitement est fini depuis au moins un jour et aucune délivrance n'a suivi ici"
            + (majoritaires ? ", soit " + Formats.Nombre(part, 0) + " % des patients de cet écran" : string.Empty)
            + (r.ValeurEnRetard > 0m
                ? ". Leurs dernières ordonnances pesaient " + Formats.DinarsRonds(r.ValeurEnRetard) + "."
                : ".")
            + " Ils sont peut-être sans traitement, ou servis par un confrère : la base de votre officine ne sait pas lequel.";

        // The warning colour follows majoritaires; otherwise the neutral key is used. Icon key
        // "pas-revenu".
        return new Conclusion(titre, corps, "Les plus récents d'abord — un patient en retard d'une semaine revient encore, celui d'un mois a déjà trouvé une solution.", majoritaires ? ClesCouleurs.Avertissement : ClesCouleurs.Neutre, "pas-revenu");
    }

    /// <summary>
    /// Les retards qui <em>s'installent</em> : la part de ceux qui dépassent
    /// <see cref="RetardInstalle"/> jours, dès qu'elle atteint
    /// <see cref="PartTrancheVieilleForte"/> %.
    ///
    /// <para>Silencieuse quand la liste affichée ne couvre pas tous les retards,
    /// ou quand aucun retard n'est installé.</para>
    /// </summary>
    public static Conclusion? Traine(ResumeRenouvellements r)
    {
        if (r.TotalEnRetard <= 0)
            return null;

        // If fewer late patients are listed than counted, the share would rest on a partial list,
        // so this conclusion is withheld.
        if (r.EnRetard.Count < r.TotalEnRetard)
            return null;

        var installes = r.EnRetard.Count(p => p.Jours >= RetardInstalle);
        if (installes == 0)
            return null;

        // Example: 4 of 10 listed late patients at 15 days or more gives 40, which is shown.
        // Exactly 30 also passes, because the test is strict less-than. 2 of 10 gives 20, which
        // returns null.
        var part = 100m * installes / r.EnRetard.Count;
        if (part < PartTrancheVieilleForte)
            return null;

        var corps = $"{installes} des {r.EnRetard.Count} retards dépassent {RetardInstalle} jours, soit {Formats.Nombre(part, 0)} %. "
            + "Un retard qui s'installe n'est presque jamais rattrapé : il sort de cette liste au-delà de 30 jours sans avoir été vu.";

        return new Conclusion("Les retards ne se résorbent pas d'eux-mêmes", corps, "C'est en haut de la liste qu'il faut agir tôt, pas en bas : les retards de quelques jours sont les seuls qui répondent encore.", ClesCouleurs.Grave, "anciennete");
    }

    /// <summary>
    /// Le produit qui manque le plus souvent chez les patients en retard.
    ///
    /// <para>Chaque patient compte une fois par désignation, sans tenir compte
    /// de la casse. Le produit n'est cité que s'il concerne au moins
    /// <see cref="PatientsProduitNotable"/> patients.</para>
    /// </summary>
    public static Conclusion? ProduitDominant(ResumeRenouvellements r)
    {
        if (r.EnRetard.Count == 0)
            return null;

        // Each patient contributes each non-empty designation once, ignoring case. Grouping then
        // counts patients per designation, again ignoring case. The key is the first spelling met.
        // OrderByDescending is stable, so on a tie the designation met first wins.
        var produits = r.EnRetard
            .SelectMany(p => p.Produits
                .Select(d => d.Designation)
                .Where(d => d.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase))
            .GroupBy(d => d, StringComparer.OrdinalIgnoreCase)
            .Select(g => (Designation: g.Key, Patients: g.Count()))
            .OrderByDescending(x => x.Patients)
            .ToList();

        if (produits.Count == 0)
            return null;

        var dominant = produits[0];
        // At least five patients must share the product. Example: 5 of 12 listed late patients is
        // about 41.7, shown rounded to a whole percent.
        if (dominant.Patients < PatientsProduitNotable)
            return null;

        // When the list is partial, the word "affichés" tells the reader that the share covers
        // listed patients only. Joignables uses the same wording.
        var perimetre = r.EnRetard.Count < r.TotalEnRetard
            ? $"les {r.EnRetard.Count} retards affichés"
            : $"les {r.EnRetard.Count} retards";

        var part = 100m * dominant.Patients / r.EnRetard.Count;
        var corps = $"Sur {perimetre}, « {dominant.Designation} » manque à {Accord.Nom(dominant.Patients, "patient")} — {Formats.Nombre(part, 0)} % d'entre eux.";

        return new Conclusion("Un produit revient plus que les autres", corps, "Un même produit chez autant de patients, c'est un rappel qui se prépare une fois et sert pour tous.", ClesCouleurs.Avertissement, "rupture");
    }

    /// <summary>
    /// Qui a un téléphone : la seule façon de rappeler les retards.
    ///
    /// <para>En-deçà de <see cref="PartJoignablesFaible"/> % de joignables, la
    /// conclusion avertit et invite à compléter le carnet.</para>
    /// </summary>
    public static Conclusion? Joignables(ResumeRenouvellements r)
    {
        var retards = r.EnRetard;
        if (retards.Count == 0)
            return null;

        // A phone counts only when it is non-null and not blank. Example: 3 of 8 gives 37.5, which
        // is below 50, so the result takes the warning colour and the "carnet" action text.
        // Exactly 50 keeps the green key.
        var joignables = retards.Count(p => !string.IsNullOrWhiteSpace(p.Telephone));
        var part = 100m * joignables / retards.Count;
        var faible = part < PartJoignablesFaible;

        var perimetre = retards.Count < r.TotalEnRetard
            ? $"les {retards.Count} retards affichés"
            : $"les {retards.Count} retards";

        // Zero reachable patients gets its own title; any other count uses the counted sentence.
        var titre = joignables == 0
            ? "Aucun de ces patients n'est joignable"
            : $"{joignables} de ces patients sont joignables";

        var corps = $"Sur {perimetre}, {joignables} portent un numéro de téléphone, soit {Formats.Nombre(part, 0)} %. "
            + "Ce numéro vient du carnet de l'officine : la base CHIFA n'en contient aucun.";

        var action = faible
            ? "Tant que le carnet est vide, cette liste ne se transforme pas en appels. Le numéro se saisit en une fois, sur la fiche du patient, quand il est au comptoir."
            : "Ceux-là s'appellent. Un patient prévenu revient — et il revient chez vous.";

        return new Conclusion(titre, corps, action, faible ? ClesCouleurs.Avertissement : ClesCouleurs.Bon, "appeler");
    }
}
