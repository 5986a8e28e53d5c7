/*
 * Builds the configuration-schema contexts that EvnoliaConfigDataServices opens and disposes for
 * each single read. The connection string is resolved once in the constructor, and every Create
 * call returns a new context built from it.
 */
using Microsoft.Extensions.Configuration;
using Prireto.Evnolia.DataAccess.PostgreSQL.Interfaces;

namespace Prireto.Evnolia.DataAccess.PostgreSQL.Services;

/// <summary>Creates a new EvnoliaConfigDataContext per call on the configured connection string (ConnectionStrings:Evnolia).</summary>
public class EvnoliaConfigDataContextFactory : IEvnoliaConfigDataContextFactory
{
    private readonly string _connectionString;

    public EvnoliaConfigDataContextFactory(IConfiguration configuration)
    {
        _connectionString = EvnoliaDataContextOptions.GetConnectionString(configuration);
    }

    public EvnoliaConfigDataContext Create()
    {
        return new EvnoliaConfigDataContext(EvnoliaDataContextOptions.Build<EvnoliaConfigDataContext>(_connectionString));
    }
}
