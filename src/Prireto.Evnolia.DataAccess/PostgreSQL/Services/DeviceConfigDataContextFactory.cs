/*
 * Reads the connection string once at construction and builds fresh options for each Create, so
 * each caller gets its own context and disposes it, as DeviceConfigDataServices does with using.
 */
using Microsoft.Extensions.Configuration;
using Prireto.Evnolia.DataAccess.PostgreSQL.Interfaces;

namespace Prireto.Evnolia.DataAccess.PostgreSQL.Services;

/// <summary>Creates a new DeviceConfigDataContext per call on the configured connection string (ConnectionStrings:Evnolia).</summary>
public class DeviceConfigDataContextFactory : IDeviceConfigDataContextFactory
{
    private readonly string _connectionString;

    public DeviceConfigDataContextFactory(IConfiguration configuration)
    {
        _connectionString = EvnoliaDataContextOptions.GetConnectionString(configuration);
    }

    public DeviceConfigDataContext Create()
    {
        return new DeviceConfigDataContext(EvnoliaDataContextOptions.Build<DeviceConfigDataContext>(_connectionString));
    }
}
