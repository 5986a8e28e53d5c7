// Stand-in for the maker's library Prireto.Common.DataAccess (not served by any registry): applies the embedded schema
// script of a data library to PostgreSQL.
using System.Reflection;
using Npgsql;

namespace Prireto.Common.DataAccess.PostgreSQL;

/// <summary>
/// Applies an embedded, idempotent schema script once per connection string and script, before the first context of
/// a data library opens. It runs in one transaction under an advisory lock, so two processes starting at once apply it
/// one after the other.
/// </summary>
public static class EmbeddedSchemaScript
{
    private static readonly HashSet<(string ConnectionString, string ResourceName)> Applied = [];
    private static readonly object AppliedLock = new();

    public static void EnsureApplied(string connectionString, Assembly assembly, string resourceName, long advisoryLockKey,
        int commandTimeoutSeconds = 30)
    {
        lock (AppliedLock)
        {
            if (Applied.Contains((connectionString, resourceName)))
            {
                return;
            }

            using var stream = assembly.GetManifestResourceStream(resourceName) ??
                               throw new InvalidOperationException($"The embedded schema script '{resourceName}' is missing.");
            using var reader = new StreamReader(stream);
            using var connection = new NpgsqlConnection(connectionString);
            connection.Open();
            using var transaction = connection.BeginTransaction();

            using (var lockCommand = new NpgsqlCommand("SELECT pg_advisory_xact_lock(@key)", connection, transaction))
            {
                lockCommand.Parameters.AddWithValue("key", advisoryLockKey);
                lockCommand.ExecuteNonQuery();
            }

            using (var schemaCommand = new NpgsqlCommand(reader.ReadToEnd(), connection, transaction))
            {
                schemaCommand.CommandTimeout = commandTimeoutSeconds;
                schemaCommand.ExecuteNonQuery();
            }

            transaction.Commit();
            Applied.Add((connectionString, resourceName));
        }
    }
}
