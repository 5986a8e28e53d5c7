/*
 * Builds the asset contexts used by DisplayConfigurationDataServices. The connection string is
 * resolved once when the factory is constructed and kept in a field. Each Create call builds
 * options from that string and returns a fresh context, which the caller owns and disposes.
 */
using Microsoft.Extensions.Configuration;
using Prireto.Evnolia.DataAccess.PostgreSQL.Interfaces;

namespace Prireto.Evnolia.DataAccess.PostgreSQL.Services;

/// <summary>Creates a new EvnoliaAssetDataContext per call on the configured connection string (ConnectionStrings:Evnolia).</summary>
public class EvnoliaAssetDataContextFactory : IEvnoliaAssetDataContextFactory
{
    private readonly string _connectionString;

    public EvnoliaAssetDataContextFactory(IConfiguration configuration)
    {
        _connectionString = EvnoliaDataContextOptions.GetConnectionString(configuration);
    }

    public IEvnoliaAssetDataContext Create(string? caller = null)
    {
        return new EvnoliaAssetDataContext(EvnoliaDataContextOptions.Build<EvnoliaAssetDataContext>(_connectionString));
    }
}
