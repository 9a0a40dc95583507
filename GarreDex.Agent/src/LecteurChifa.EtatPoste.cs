/*
 * Reads a snapshot of the workstation's CHIFA data from PostgreSQL. EtatPosteAsync opens a connection
 * from connexions and fetches the server version. It then reads the first row of parametre and turns
 * its six list dates into one freshness entry per FraicheurListes descriptor, measured against the
 * given day. An empty table, or a database, command or timeout failure, yields an Indisponible
 * result instead of an exception.
 */
using Microsoft.Extensions.Logging;
using Npgsql;
using GarreDex.Protocol;

namespace GarreDex.Agent;

public sealed partial class LecteurChifa
{
    public async Task<EtatPoste> EtatPosteAsync(DateOnly aujourdhui, CancellationToken jeton)
    {
        try
        {
            await using var connexion = await connexions.OuvrirAsync(jeton).ConfigureAwait(false);
            string? version = null;
            // The version query runs and is disposed in its own block, so it finishes before the
            // main reader opens, because Npgsql allows one open reader per connection.
            await using (var commandeVersion = new NpgsqlCommand("select version()", connexion))
            {
                version = await commandeVersion.ExecuteScalarAsync(jeton).ConfigureAwait(false) as string;
            }
            await using var commande = new NpgsqlCommand(
                "select nom_pharmacie, code_ps, version, version_db, next_num_fact, next_num_bord,\n" +
                "       date_medicament, date_tarif, date_liste_noire, date_liste_mc,\n" +
                "       date_mut_radie, date_specialite\n" +
                "  from parametre\n" +
                " limit 1", connexion);
            await using var lecteur = await commande.ExecuteReaderAsync(jeton).ConfigureAwait(false);
            if (!await lecteur.ReadAsync(jeton).ConfigureAwait(false))
                return Indisponible("La table parametre de CHIFA est vide.", aujourdhui);

            // Values are read by column position, where 6 to 11 follow the select order; lookups
            // by column name ignore case.
            var dates = new Dictionary<string, DateTime?>(StringComparer.OrdinalIgnoreCase)
            {
                ["date_medicament"] = DateOuNull(lecteur, 6),
                ["date_tarif"] = DateOuNull(lecteur, 7),
                ["date_liste_noire"] = DateOuNull(lecteur, 8),
                ["date_liste_mc"] = DateOuNull(lecteur, 9),
                ["date_mut_radie"] = DateOuNull(lecteur, 10),
                ["date_specialite"] = DateOuNull(lecteur, 11),
            };
            var fraicheurs = FraicheurListes.Descripteurs
                .Select(descripteur => FraicheurDe(descripteur, dates, aujourdhui))
                .ToList();
            // Positions 0 to 5 also follow the select order, so reordering the query breaks this
            // mapping.
            return new EtatPoste(true, null, Texte(lecteur, 0), Texte(lecteur, 1), Texte(lecteur, 2),
                Entier(lecteur, 3), AbregerVersionPg(version), Entier(lecteur, 4), Entier(lecteur, 5),
                fraicheurs, DateTimeOffset.Now);
        }
        // TimeoutException couvre la connexion, la commande et la lecture ; NpgsqlException
        // ne la dérive pas.
        catch (Exception exception) when (
            exception is NpgsqlException or InvalidOperationException or TimeoutException)
        {
            journal.LogWarning(exception, "Base CHIFA injoignable.");
            // Exceptions of any other type are not caught and reach the caller.
            return Indisponible(DiagnosticLisible(exception), aujourdhui);
        }
    }

    private static FraicheurListe FraicheurDe(FraicheurListes.Descripteur descripteur,
        IReadOnlyDictionary<string, DateTime?> dates, DateOnly aujourdhui) =>
        FraicheurListes.Evaluer(descripteur, DatesChifa.ReelleJour(dates.GetValueOrDefault(descripteur.Colonne)), aujourdhui);
}
