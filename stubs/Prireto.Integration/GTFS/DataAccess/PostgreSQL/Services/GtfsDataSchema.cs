// Stand-in for the maker's library Prireto.Integration.GTFS (not served by any registry): applies the schema of the static feed.
using Npgsql;

namespace Prireto.Integration.GTFS.DataAccess.PostgreSQL.Services;

/// <summary>
/// Applies Schema/gtfs.sql (embedded): the <c>gtfs</c> schema and its tables. The script is idempotent; it runs in
/// one transaction under an advisory lock, so two processes starting at once apply it one after the other.
/// </summary>
public static class GtfsDataSchema
{
    /// <summary>The key of the advisory lock held while the schema is applied.</summary>
    public const long AdvisoryLockKey = 0x47544653534348; // "GTFSSCH"

    private const string ResourceName = "Prireto.Integration.GTFS.gtfs.sql";

    public static void Apply(string connectionString)
    {
        using var stream = typeof(GtfsDataSchema).Assembly.GetManifestResourceStream(ResourceName) ??
                           throw new InvalidOperationException($"The embedded schema script '{ResourceName}' is missing.");
        using var reader = new StreamReader(stream);
        using var connection = new NpgsqlConnection(connectionString);
        connection.Open();
        using var transaction = connection.BeginTransaction();

        using (var lockCommand = new NpgsqlCommand("SELECT pg_advisory_xact_lock(@key)", connection, transaction))
        {
            lockCommand.Parameters.AddWithValue("key", AdvisoryLockKey);
            lockCommand.ExecuteNonQuery();
        }

        using (var schemaCommand = new NpgsqlCommand(reader.ReadToEnd(), connection, transaction))
        {
            schemaCommand.ExecuteNonQuery();
        }

        transaction.Commit();
    }
}
