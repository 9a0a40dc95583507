using System;
using System.Collections.Generic;

namespace GarreDex.Protocol;

/// <summary>
/// Une ligne du « Passé Pharmacologique » (historique des délivrances du bénéficiaire).
/// </summary>
/// <param name="NumFact">Numéro de la délivrance.</param>
/// <param name="Date">Date de délivrance.</param>
/// <param name="Designation">Désignation pharmaceutique.</param>
/// <param name="CodeCnas">Code article CNAS ; <c>null</c> s'il n'en existe pas.</param>
/// <param name="Qte">Quantité délivrée.</param>
/// <param name="DureeJours">Durée du traitement, en jours.</param>
/// <param name="Posologie">Posologie indiquée.</param>
/// <param name="CouvertureEtat">Libellé court de l'état de couverture.</param>
/// <param name="CouvertureLibelle">Libellé métier français de la couverture.</param>
/// <param name="CouvertureExplication">Explication lisible de l'état de couverture à cette date.</param>
/// <param name="EstInsuline">Vrai si l'article est une insuline.</param>
public sealed record LigneHistorique(
    string NumFact,
    DateOnly? Date,
    string Designation,
    string? CodeCnas,
    decimal Qte,
    int DureeJours,
    string? Posologie,
    string CouvertureEtat,
    string CouvertureLibelle,
    string CouvertureExplication,
    bool EstInsuline = false
);

/// <summary>
/// Synthèse des droits du bénéficiaire à la date d'interrogation.
/// </summary>
/// <param name="FinDroits">Fin des droits.</param>
/// <param name="JoursRestants">Jours de droits restants à la date du jour ; négatif si expirés.</param>
/// <param name="Chronique">Vrai si le bénéficiaire est reconnu malade chronique.</param>
/// <param name="Rejet">Vrai si le rejet CNAS est actif.</param>
/// <param name="Sexe">Sexe libellé (ex. « FEMME »).</param>
/// <param name="FinMutuelle">Fin des droits mutuelle ; <c>null</c> si la mutuelle n'est pas servie.</param>
/// <param name="CodeMutuelle">Code de la mutuelle de l'intéressé.</param>
/// <param name="MutualisteRadie">Vrai si le mutualiste est radié.</param>
/// <param name="Taux">Taux de prise en charge mutuelle du bénéficiaire.</param>
/// <param name="AgeTexte">Âge tel qu'enregistré.</param>
/// <param name="AnsAuMoins">Plancher déduit de <paramref name="AgeTexte"/> ; <c>null</c> si indéterminable.</param>
public sealed record DroitsBeneficiaire(
    DateOnly? FinDroits,
    int? JoursRestants,
    bool Chronique,
    bool Rejet,
    string Sexe,
    DateOnly? FinMutuelle,
    string? CodeMutuelle,
    bool MutualisteRadie,
    int? Taux,
    string? AgeTexte = null,
    int? AnsAuMoins = null
);

/// <summary>
/// Fiche patient complète : identité, droits et historique des délivrances.
/// </summary>
/// <param name="Beneficiaire">Identité du bénéficiaire.</param>
/// <param name="Droits">Synthèse des droits et de la mutuelle.</param>
/// <param name="Historique">Lignes du Passé Pharmacologique, dans l'ordre affiché.</param>
/// <param name="Avertissement">Message d'avertissement adapté à la couverture.</param>
/// <param name="Telephone">Téléphone du patient (null si absent).</param>
public sealed record FichePatient(
    BeneficiaireResume Beneficiaire,
    DroitsBeneficiaire Droits,
    IReadOnlyList<LigneHistorique> Historique,
    string Avertissement,
    string? Telephone = null
);

/// <summary>Verdict d'interrogation de la liste noire (⚠ LISTE NOIRE).</summary>
public sealed record VerdictListeNoire(
    string NumSerie,
    bool Bloquee,
    DateOnly? MiroirDu,
    long? LignesMiroir,
    string Avertissement
);
