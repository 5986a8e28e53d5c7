// Stand-in for the maker's library Prireto.Integration.MQTT (not served by any registry): creates the MQTT data context.
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Prireto.Common.DataAccess.PostgreSQL;
using Prireto.Integration.MQTT.DataAccess.PostgreSQL.Interfaces;

namespace Prireto.Integration.MQTT.DataAccess.PostgreSQL.Services;

/// <summary>
/// Creates a new MqttDataContext per call on the connection string <c>ConnectionStrings:Mqtt</c>. The first context
/// created for a connection string applies the schema (Schema/mqtt.sql) first.
/// </summary>
public class MqttDataContextFactory : IMqttDataContextFactory
{
    /// <summary>The name of the connection string in the configuration.</summary>
    public const string ConnectionStringName = "Mqtt";

    /// <summary>The key of the advisory lock held while the schema is applied.</summary>
    public const long AdvisoryLockKey = 0x4D515454534348; // "MQTTSCH"

    private const string SchemaResourceName = "Prireto.Integration.MQTT.mqtt.sql";

    private readonly string _connectionString;

    public MqttDataContextFactory(IConfiguration configuration)
    {
        var connectionString = configuration.GetConnectionString(ConnectionStringName);
        if (string.IsNullOrWhiteSpace(connectionString))
        {
            throw new InvalidOperationException(
                $"The connection string 'ConnectionStrings:{ConnectionStringName}' is not configured.");
        }

        _connectionString = connectionString;
    }

    public IMqttDataContext Create() => CreateContext();

    /// <summary>The context itself, with its tables as DbSets.</summary>
    public MqttDataContext CreateContext()
    {
        EmbeddedSchemaScript.EnsureApplied(_connectionString, typeof(MqttDataContextFactory).Assembly, SchemaResourceName,
            AdvisoryLockKey, commandTimeoutSeconds: 120);
        var options = new DbContextOptionsBuilder<MqttDataContext>().UseNpgsql(_connectionString).Options;
        return new MqttDataContext(options);
    }
}
