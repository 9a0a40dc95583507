/*
 * Contract for asynchronously opening a PostgreSQL connection to the CHIFA database.
 */
using Microsoft.Data.Sqlite;
using Npgsql;
using GarreDex.Protocol;
using System.Data.Common;

namespace GarreDex.Agent;

/// <summary>
/// Ouvre une connexion à la base CHIFA.
/// </summary>
public interface IConnexionsChifa
{
    Task<NpgsqlConnection> OuvrirAsync(CancellationToken jeton);
}
