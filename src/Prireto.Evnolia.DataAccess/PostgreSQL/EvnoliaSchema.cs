using System.Resources;
using Npgsql;

namespace Prireto.Evnolia.DataAccess.PostgreSQL;

/// <summary>
/// Applies the schema of the Evnolia database (Schema/evnolia.sql, embedded through EvnoliaSchema.resx): the
/// schemas, tables and NOTIFY triggers of the data contexts. The script is idempotent; it runs in one transaction
/// under an advisory lock, so two processes starting at once apply it one after the other.
/// </summary>
public static class EvnoliaSchema
{
    /// <summary>The key of the advisory lock held while the schema is applied.</summary>
    public const long AdvisoryLockKey = 0x45564E4F4C4941; // "EVNOLIA"

    private static readonly ResourceManager Resources = new(typeof(EvnoliaSchema));

    /// <summary>The SQL script of the schema.</summary>
    public static string Sql =>
        Resources.GetString("evnolia") ??
        throw new InvalidOperationException("The embedded schema script 'evnolia' is missing.");

    public static async Task ApplyAsync(string connectionString, CancellationToken cancellationToken = default)
    {
        var sql = Sql;

        await using var connection = new NpgsqlConnection(connectionString);
        await connection.OpenAsync(cancellationToken);
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken);

        await using (var lockCommand = new NpgsqlCommand("SELECT pg_advisory_xact_lock(@key)", connection, transaction))
        {
            lockCommand.Parameters.AddWithValue("key", AdvisoryLockKey);
            await lockCommand.ExecuteNonQueryAsync(cancellationToken);
        }

        await using (var schemaCommand = new NpgsqlCommand(sql, connection, transaction))
        {
            schemaCommand.CommandTimeout = 120;
            await schemaCommand.ExecuteNonQueryAsync(cancellationToken);
        }

        await transaction.CommitAsync(cancellationToken);
    }
}
