/*
 * Builds the portal contexts that EvnoliaPortalDataServices opens once per call and disposes with
 * await using. The connection string is resolved a single time in the constructor, and every
 * Create call returns a separate context built from it.
 */
using Microsoft.Extensions.Configuration;
using Prireto.Evnolia.DataAccess.PostgreSQL.Interfaces;

namespace Prireto.Evnolia.DataAccess.PostgreSQL.Services;

/// <summary>Creates a new EvnoliaPortalDataContext per call on the configured connection string (ConnectionStrings:Evnolia).</summary>
public class EvnoliaPortalDataContextFactory : IEvnoliaPortalDataContextFactory
{
    private readonly string _connectionString;

    public EvnoliaPortalDataContextFactory(IConfiguration configuration)
    {
        _connectionString = EvnoliaDataContextOptions.GetConnectionString(configuration);
    }

    public EvnoliaPortalDataContext Create()
    {
        return new EvnoliaPortalDataContext(EvnoliaDataContextOptions.Build<EvnoliaPortalDataContext>(_connectionString));
    }
}
