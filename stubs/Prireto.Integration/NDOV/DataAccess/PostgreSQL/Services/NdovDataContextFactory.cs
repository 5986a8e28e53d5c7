// Stand-in for the maker's library Prireto.Integration.NDOV (not served by any registry): opens the NDOV data context.
using Microsoft.Extensions.Configuration;
using Npgsql;
using Prireto.Common.DataAccess.PostgreSQL;
using Prireto.Integration.NDOV.DataAccess.PostgreSQL.Interfaces;

namespace Prireto.Integration.NDOV.DataAccess.PostgreSQL.Services;

/// <summary>
/// Opens a new NdovDataContext per call on the connection string <c>ConnectionStrings:Ndov</c>. The first context
/// opened for a connection string applies the schema (Schema/ndov.sql, embedded) first, in one transaction under an
/// advisory lock, so two processes starting at once apply it one after the other.
/// </summary>
public class NdovDataContextFactory : INdovDataContextFactory
{
    public const string ConnectionStringName = "Ndov";

    /// <summary>The key of the advisory lock held while the schema is applied.</summary>
    public const long AdvisoryLockKey = 0x4E444F56534348; // "NDOVSCH"

    private const string ResourceName = "Prireto.Integration.NDOV.ndov.sql";

    private readonly string _connectionString;

    public NdovDataContextFactory(IConfiguration configuration)
    {
        _connectionString = configuration.GetConnectionString(ConnectionStringName) ?? throw new InvalidOperationException(
            $"The connection string 'ConnectionStrings:{ConnectionStringName}' is not configured.");
    }

    public async Task<NdovDataContext> CreateAsync()
    {
        EmbeddedSchemaScript.EnsureApplied(_connectionString, typeof(NdovDataContextFactory).Assembly, ResourceName, AdvisoryLockKey);
        var context = new NdovDataContext(new NpgsqlConnection(_connectionString));
        await context.Connection.OpenAsync();
        return context;
    }
}
