/*
 * Resolves the connection string once at construction and returns a new EvnoliaDataContext on each
 * Create call. The caller owns the returned context and must dispose it, since the factory keeps
 * no reference to it.
 */
using Microsoft.Extensions.Configuration;
using Prireto.Evnolia.DataAccess.PostgreSQL.Interfaces;

namespace Prireto.Evnolia.DataAccess.PostgreSQL.Services;

/// <summary>Creates a new EvnoliaDataContext per call on the configured connection string (ConnectionStrings:Evnolia).</summary>
public class EvnoliaDataContextFactory : IEvnoliaDataContextFactory
{
    private readonly string _connectionString;

    public EvnoliaDataContextFactory(IConfiguration configuration)
    {
        _connectionString = EvnoliaDataContextOptions.GetConnectionString(configuration);
    }

    public EvnoliaDataContext Create()
    {
        return new EvnoliaDataContext(EvnoliaDataContextOptions.Build<EvnoliaDataContext>(_connectionString));
    }
}
