/*
 * Builds the public-schema contexts used by the lexicon, media and media property services. The
 * connection string is resolved once in the constructor, and each Create call returns a new
 * context that the caller disposes.
 */
using Microsoft.Extensions.Configuration;
using Prireto.Evnolia.DataAccess.PostgreSQL.Interfaces;

namespace Prireto.Evnolia.DataAccess.PostgreSQL.Services;

/// <summary>Creates a new EvnoliaPublicDataContext per call on the configured connection string (ConnectionStrings:Evnolia).</summary>
public class EvnoliaPublicDataContextFactory : IEvnoliaPublicDataContextFactory
{
    private readonly string _connectionString;

    public EvnoliaPublicDataContextFactory(IConfiguration configuration)
    {
        _connectionString = EvnoliaDataContextOptions.GetConnectionString(configuration);
    }

    /// <summary>
    /// The same string the contexts are built on, for code that needs the raw connection.
    /// </summary>
    public string ConnectionString => _connectionString;

    public EvnoliaPublicDataContext Create()
    {
        return new EvnoliaPublicDataContext(EvnoliaDataContextOptions.Build<EvnoliaPublicDataContext>(_connectionString));
    }
}
