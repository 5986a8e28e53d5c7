// Stand-in for the maker's library Prireto.Integration.Odoo (not served by any registry): creates the Odoo CQRS data context.
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Prireto.Common.DataAccess.PostgreSQL;
using Prireto.Integration.Odoo.DataAccess.PostgreSQL.Interfaces;

namespace Prireto.Integration.Odoo.DataAccess.PostgreSQL.Services;

/// <summary>
/// Creates a new OdooCqrsDataContext per call on the connection string <c>ConnectionStrings:OdooCqrs</c>. The first
/// context created for a connection string applies Schema/odoo_cqrs.sql (embedded) first, in one transaction under an
/// advisory lock, so two processes starting at once apply it one after the other.
/// </summary>
public class OdooCqrsDataContextFactory : IOdooCqrsDataContextFactory
{
    private const long AdvisoryLockKey = 0x4F444F4F435152; // "ODOOCQR"
    private const string SchemaResourceName = "Prireto.Integration.Odoo.odoo_cqrs.sql";

    private readonly string _connectionString;

    public OdooCqrsDataContextFactory(IConfiguration configuration)
    {
        _connectionString = configuration.GetConnectionString("OdooCqrs")!;
    }

    public OdooCqrsDataContext Create()
    {
        EmbeddedSchemaScript.EnsureApplied(_connectionString, typeof(OdooCqrsDataContextFactory).Assembly, SchemaResourceName, AdvisoryLockKey);
        return new OdooCqrsDataContext(new DbContextOptionsBuilder<OdooCqrsDataContext>().UseNpgsql(_connectionString).Options);
    }
}
