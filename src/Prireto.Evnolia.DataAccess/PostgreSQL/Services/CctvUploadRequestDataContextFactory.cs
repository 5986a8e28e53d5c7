/*
 * Reads the connection string once when constructed and builds new context options on each Create,
 * so every call returns its own context, which the caller disposes.
 */
using Microsoft.Extensions.Configuration;
using Prireto.Evnolia.DataAccess.PostgreSQL.Interfaces;

namespace Prireto.Evnolia.DataAccess.PostgreSQL.Services;

/// <summary>Creates a new CctvUploadRequestDataContext per call on the configured connection string (ConnectionStrings:Evnolia).</summary>
public class CctvUploadRequestDataContextFactory : ICctvUploadRequestDataContextFactory
{
    private readonly string _connectionString;

    public CctvUploadRequestDataContextFactory(IConfiguration configuration)
    {
        // The string is resolved here only, so a configuration change made later does not reach
        // this factory.
        _connectionString = EvnoliaDataContextOptions.GetConnectionString(configuration);
    }

    public CctvUploadRequestDataContext Create()
    {
        return new CctvUploadRequestDataContext(EvnoliaDataContextOptions.Build<CctvUploadRequestDataContext>(_connectionString));
    }
}
