// Stand-in for the maker's library Prireto.Integration.GTFS (not served by any registry): opens the GTFS read context.
using Microsoft.Extensions.Configuration;
using Npgsql;
using Prireto.Common.DataAccess.PostgreSQL;
using Prireto.Integration.GTFS.DataAccess.PostgreSQL.Interfaces;

namespace Prireto.Integration.GTFS.DataAccess.PostgreSQL.Services;

/// <summary>
/// Opens a new GTFSDataReadContext per call on the connection string <c>ConnectionStrings:Gtfs</c>. The first context
/// opened for a connection string applies the schema (Schema/gtfs.sql) first.
/// </summary>
public class GTFSDataReadContextFactory : IGTFSDataReadContextFactory
{
    /// <summary>The name of the connection string in the configuration.</summary>
    public const string ConnectionStringName = "Gtfs";

    /// <summary>The key of the advisory lock held while the schema is applied.</summary>
    public const long AdvisoryLockKey = 0x47544653534348; // "GTFSSCH"

    private const string SchemaResourceName = "Prireto.Integration.GTFS.gtfs.sql";

    private readonly string _connectionString;

    public GTFSDataReadContextFactory(IConfiguration configuration)
    {
        _connectionString = configuration.GetConnectionString(ConnectionStringName) ?? throw new InvalidOperationException(
            $"The connection string 'ConnectionStrings:{ConnectionStringName}' is not configured.");
    }

    public async Task<GTFSDataReadContext> CreateAsync()
    {
        EmbeddedSchemaScript.EnsureApplied(_connectionString, typeof(GTFSDataReadContextFactory).Assembly, SchemaResourceName,
            AdvisoryLockKey);

        var connection = new NpgsqlConnection(_connectionString);
        await connection.OpenAsync();
        return new GTFSDataReadContext(connection);
    }
}
