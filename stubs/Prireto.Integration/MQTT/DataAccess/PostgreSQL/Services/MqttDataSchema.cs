// Stand-in for the maker's library Prireto.Integration.MQTT (not served by any registry): applies the schema of the stored MQTT messages.
using Npgsql;

namespace Prireto.Integration.MQTT.DataAccess.PostgreSQL.Services;

/// <summary>
/// Applies Schema/mqtt.sql (embedded): the <c>mqtt</c> schema and its tables. The script is idempotent; it runs in
/// one transaction under an advisory lock, so two processes starting at once apply it one after the other.
/// </summary>
public static class MqttDataSchema
{
    /// <summary>The key of the advisory lock held while the schema is applied.</summary>
    public const long AdvisoryLockKey = 0x4D515454534348; // "MQTTSCH"

    private const string ResourceName = "Prireto.Integration.MQTT.mqtt.sql";

    /// <summary>The SQL script of the schema.</summary>
    public static string Sql
    {
        get
        {
            using var stream = typeof(MqttDataSchema).Assembly.GetManifestResourceStream(ResourceName) ??
                               throw new InvalidOperationException($"The embedded schema script '{ResourceName}' is missing.");
            using var reader = new StreamReader(stream);
            return reader.ReadToEnd();
        }
    }

    public static void Apply(string connectionString)
    {
        using var connection = new NpgsqlConnection(connectionString);
        connection.Open();
        using var transaction = connection.BeginTransaction();

        using (var lockCommand = new NpgsqlCommand("SELECT pg_advisory_xact_lock(@key)", connection, transaction))
        {
            lockCommand.Parameters.AddWithValue("key", AdvisoryLockKey);
            lockCommand.ExecuteNonQuery();
        }

        using (var schemaCommand = new NpgsqlCommand(Sql, connection, transaction))
        {
            schemaCommand.CommandTimeout = 120;
            schemaCommand.ExecuteNonQuery();
        }

        transaction.Commit();
    }
}
