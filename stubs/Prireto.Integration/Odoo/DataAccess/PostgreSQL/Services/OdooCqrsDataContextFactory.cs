// Stand-in for the maker's library Prireto.Integration.Odoo (not served by any registry): creates the Odoo CQRS data context.
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Npgsql;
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

    private static readonly HashSet<string> AppliedConnectionStrings = [];
    private static readonly object SchemaLock = new();

    private readonly string _connectionString;

    public OdooCqrsDataContextFactory(IConfiguration configuration)
    {
        _connectionString = configuration.GetConnectionString("OdooCqrs")!;
    }

    public OdooCqrsDataContext Create()
    {
        EnsureSchema();
        return new OdooCqrsDataContext(new DbContextOptionsBuilder<OdooCqrsDataContext>().UseNpgsql(_connectionString).Options);
    }

    private void EnsureSchema()
    {
        lock (SchemaLock)
        {
            if (AppliedConnectionStrings.Contains(_connectionString))
            {
                return;
            }

            using var stream = typeof(OdooCqrsDataContextFactory).Assembly.GetManifestResourceStream(SchemaResourceName)!;
            using var reader = new StreamReader(stream);
            using var connection = new NpgsqlConnection(_connectionString);
            connection.Open();
            using var transaction = connection.BeginTransaction();
            using var command = new NpgsqlCommand(
                $"SELECT pg_advisory_xact_lock({AdvisoryLockKey});\n{reader.ReadToEnd()}", connection, transaction);
            command.ExecuteNonQuery();
            transaction.Commit();
            AppliedConnectionStrings.Add(_connectionString);
        }
    }
}
