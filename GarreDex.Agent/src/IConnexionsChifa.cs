/*
 * Contract for asynchronously opening a PostgreSQL connection to the CHIFA database.
 */
using Npgsql;

namespace GarreDex.Agent;

/// <summary>
/// Ouvre une connexion à la base CHIFA.
/// </summary>
public interface IConnexionsChifa
{
    Task<NpgsqlConnection> OuvrirAsync(CancellationToken jeton);
}
