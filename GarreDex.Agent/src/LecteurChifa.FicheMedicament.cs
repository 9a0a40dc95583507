/*
 * Builds a full drug record for one registration number, with every query run in turn on a single
 * connection. It reads the main row with its form label, then two lists of other drugs: the same
 * commercial name, dosage and packaging, and the same DCI code, dosage and form code. It then
 * checks whether the number appears in medic_demuni and counts billing lines with their latest
 * invoice date. Finally it adds warnings for a missing reference price or a "?" in the name or
 * DCI. Each reader is disposed before the next command starts, because Npgsql allows only one open
 * reader per connection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Npgsql;
using GarreDex.Protocol;

namespace GarreDex.Agent;

/// <summary>
/// Lectures de l'agent sur la base Chifa.
/// </summary>
public sealed partial class LecteurChifa
{
    public async Task<FicheMedicament> LireMedicamentAsync(string numEnr, CancellationToken jeton)
    {
        // A null or blank number returns null before any connection is opened, the same result as
        // an unknown number.
        if (string.IsNullOrWhiteSpace(numEnr))
            return null;
        // The trimmed value is the one bound in every query below.
        var code = numEnr.Trim();
        await using var connexion = await connexions.OuvrirAsync(jeton).ConfigureAwait(false);

        MedicamentResume resume;
        string nomCom, dosage, condition, formeLib, labo, observation, codeDci, codeForme;
        await using (var med = new NpgsqlCommand(
            "select m.num_enr, m.nom_com, m.dosage, m.unite, m.conditionnement, fo.libelle_court,\n" +
            "m.nom_dci, m.tarif_ref, m.taux, m.remboursable, m.tableau, m.generic, m.laboratoire, m.observation, m.code_dci, m.code_forme\n" +
            "  from medicament m\n" +
            "  left join forme fo on fo.code_forme = m.code_forme\n" +
            " where m.num_enr = @n\n limit 1", connexion))
        {
            med.Parameters.AddWithValue("n", code);
            await using var r = await med.ExecuteReaderAsync(jeton).ConfigureAwait(false);
            // An unknown number ends the lookup here, and none of the other queries run.
            if (!await r.ReadAsync(jeton).ConfigureAwait(false))
                return null;
            resume = LireMedicament(r);
            nomCom = Texte(r, 1);
            dosage = Texte(r, 2);
            condition = Texte(r, 4);
            formeLib = Texte(r, 5);
            labo = Texte(r, 12);
            observation = Texte(r, 13);
            codeDci = Texte(r, 14);
            codeForme = Texte(r, 15);
        }

        // The coalesce calls make a null dosage or packaging match another null. For example, two
        // packs with no dosage compare '' = '' and are both kept. The record itself is left out by
        // num_enr <> @n.
        var voisins = await VoisinsAsync(connexion, "where m.num_enr <> @n and m.nom_com = @nom\n" +
            "  and coalesce(m.dosage, '') = coalesce(@dosage, '')\n  and coalesce(m.conditionnement, '') = coalesce(@condit, '')", jeton,
            c =>
            {
                c.Parameters.AddWithValue("n", code);
                c.Parameters.AddWithValue("nom", nomCom);
                // A C# null has to be passed as DBNull.Value for the parameter to carry SQL NULL.
                c.Parameters.AddWithValue("dosage", (object)dosage ?? DBNull.Value);
                c.Parameters.AddWithValue("condit", (object)condition ?? DBNull.Value);
            }).ConfigureAwait(false);
        // Without a DCI code the generic list is empty and no query runs.
        var equivalents = codeDci == null
            ? new List<MedicamentResume>()
            : await VoisinsAsync(connexion, "where m.num_enr <> @n and m.code_dci = @dci\n" +
                "  and coalesce(m.dosage, '') = coalesce(@dosage, '')\n  and coalesce(m.code_forme, '') = coalesce(@forme, '')", jeton,
                c =>
                {
                    c.Parameters.AddWithValue("n", code);
                    c.Parameters.AddWithValue("dci", codeDci);
                    c.Parameters.AddWithValue("dosage", (object)dosage ?? DBNull.Value);
                    c.Parameters.AddWithValue("forme", (object)codeForme ?? DBNull.Value);
                }).ConfigureAwait(false);

        bool demuni;
        await using (var commandeDemuni = new NpgsqlCommand("select 1 from medic_demuni where code = @n limit 1", connexion))
        {
            commandeDemuni.Parameters.AddWithValue("n", code);
            // ExecuteScalar returns null when there is no row, so any matching row means the drug
            // is listed.
            demuni = await commandeDemuni.ExecuteScalarAsync(jeton).ConfigureAwait(false) != null;
        }

        int passages;
        DateOnly? dernierPassage;
        await using (var stats = new NpgsqlCommand(
            "select count(*), max(f.date_fact)\n" +
            "  from detail_fact d\n  join facture f on f.num_fact = d.num_fact\n where d.num_enr = @n", connexion))
        {
            stats.Parameters.AddWithValue("n", code);
            await using var r = await stats.ExecuteReaderAsync(jeton).ConfigureAwait(false);
            if (await r.ReadAsync(jeton).ConfigureAwait(false))
            {
                // In PostgreSQL count(*) is a bigint, which is why it is read as Int64 and then
                // narrowed. With no billing lines it gives 0, and max gives null.
                passages = (int)r.GetInt64(0);
                dernierPassage = DatesChifa.ReelleJour(DateOuNull(r, 1));
            }
            else
            {
                passages = 0;
                dernierPassage = null;
            }
        }

        // The warnings are joined with a space into one message, or null when there are none.
        var avertissements = new List<string>();
        if (!CatalogueChifa.ATarifRef(resume.TarifRef))
            avertissements.Add("Ce médicament n'a pas de tarif de référence : servi sur une ordonnance, il ferme l'enveloppe de majoration Type 2 de toute l'ordonnance.");
        if (CatalogueChifa.PorteUnPointDInterrogation(resume.Designation)
            || CatalogueChifa.PorteUnPointDInterrogation(resume.Dci))
            avertissements.Add("Le catalogue CNAS porte un « ? » à la place d'une lettre accentuée sur cette fiche.");

        return new FicheMedicament(resume, labo, formeLib, condition, observation, demuni, passages, dernierPassage, voisins, equivalents,
            avertissements.Count > 0 ? string.Join(" ", avertissements) : null);
    }
}
