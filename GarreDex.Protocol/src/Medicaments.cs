/*
 * Immutable positional records with value equality that carry drug data between components; the
 * full sheet and catalogue results both nest the summary record, so changing its shape affects
 * them too.
 */
using System;
using System.Collections.Generic;

namespace GarreDex.Protocol;

/// <summary>
/// TarifRef and Taux are nullable, so consumers must handle a missing value rather than treat it as
/// zero.
/// </summary>
public sealed record MedicamentResume(string NumEnr, string Designation, string Dci, decimal? TarifRef, decimal? Taux, bool Remboursable, string Tableau, string Generic);
public sealed record FicheMedicament(MedicamentResume Medicament, string Laboratoire, string Forme, string Conditionnement, string Observation, bool PanierDemunis, int NbDelivrances, DateOnly? DerniereDelivrance, IReadOnlyList<MedicamentResume> Homonymes, IReadOnlyList<MedicamentResume> Equivalents, string Avertissement);
public sealed record ResultatsCatalogue(IReadOnlyList<MedicamentResume> Resultats, bool Tronquee, bool ParJoker);
public sealed record LigneActivite(string Libelle, string Detail, int Nombre, decimal Montant);
