// Stand-in for the maker's library Prireto.Integration.GTFS (not served by any registry): the settings providers of the GTFS library.
using Microsoft.Extensions.Configuration;
using Prireto.Integration.GTFS.DataAccess.Provider;
using Prireto.Integration.GTFS.Domain;
using Prireto.Integration.GTFS.Interfaces;

namespace Prireto.Integration.GTFS.Hosting;

/// <summary>The section <c>GTFSServicesSettings</c> of the configuration, read at each call.</summary>
public class GTFSServicesSettingsProvider : IGTFSServicesSettingsProvider
{
    private readonly IConfiguration _configuration;

    public GTFSServicesSettingsProvider(IConfiguration configuration)
    {
        _configuration = configuration;
    }

    public GTFSServicesSettings Get() => _configuration.GetSection(nameof(GTFSServicesSettings)).Get<GTFSServicesSettings>() ?? new();
}

/// <summary>The section <c>GTFSOperatorSettings</c> of the configuration, read at each call.</summary>
public class GTFSOperatorSettingsProvider : IGTFSOperatorSettingsProvider
{
    private readonly IConfiguration _configuration;

    public GTFSOperatorSettingsProvider(IConfiguration configuration)
    {
        _configuration = configuration;
    }

    public GTFSOperatorSettings Get() => _configuration.GetSection(nameof(GTFSOperatorSettings)).Get<GTFSOperatorSettings>() ?? new();
}
