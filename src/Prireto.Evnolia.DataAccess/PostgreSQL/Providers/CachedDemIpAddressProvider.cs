using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Prireto.Evnolia.DataAccess.Interfaces;
using Prireto.Evnolia.DataAccess.PostgreSQL.AppCode;
using Prireto.Evnolia.DataAccess.PostgreSQL.Interfaces;

namespace Prireto.Evnolia.DataAccess.PostgreSQL.Providers;

/// <summary>
/// The IP addresses of the DEMs (displays) in memory, loaded again when a minute old: the value of the IP address
/// property of each DEM product, keyed "{vehicle number}-{display}" where the display is the last part of the
/// product's module ("mon-2" gives display "2"), as the monitor list looks them up.
/// </summary>
public class CachedDemIpAddressProvider : IDemIpAddressProvider
{
    private static readonly TimeSpan TimeToLive = TimeSpan.FromMinutes(1);

    /// <summary>The names an IP address property of a DEM product type goes by (lower case).</summary>
    private static readonly string[] IpAddressPropertyNames = ["ip", "ip_address", "ipaddress", "ip address", "ip-address"];

    private readonly IEvnoliaAssetDataContextFactory _dataContextFactory;
    private readonly ILogger<CachedDemIpAddressProvider> _logger;
    private readonly CachedSnapshot<IDictionary<string, string>> _ipAddresses = new(TimeToLive);

    public CachedDemIpAddressProvider(IEvnoliaAssetDataContextFactory dataContextFactory, ILoggerFactory loggerFactory)
    {
        _dataContextFactory = dataContextFactory;
        _logger = loggerFactory.CreateLogger<CachedDemIpAddressProvider>();
    }

    /// <summary>The addresses; when loading fails (logged), the last ones loaded, or none.</summary>
    public async Task<IDictionary<string, string>> GetIpAddressesAsync()
    {
        try
        {
            return await _ipAddresses.GetAsync(LoadAsync);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "CachedDemIpAddressProvider: loading the DEM IP addresses failed: [{exceptionMessage}]",
                exception.Message);
            return _ipAddresses.Current ?? new Dictionary<string, string>();
        }
    }

    private async Task<IDictionary<string, string>> LoadAsync()
    {
        await using var context = _dataContextFactory.Create(nameof(CachedDemIpAddressProvider));
        var properties = await context.DemProperties.AsNoTracking()
            .Where(x => x.Value != null && x.Value != "" &&
                        IpAddressPropertyNames.Contains(x.ProductTypeProperty.Name.ToLower()))
            .OrderBy(x => x.Id)
            .Select(x => new { x.VehicleId, x.Module, x.Value })
            .ToListAsync();

        var result = new Dictionary<string, string>();
        foreach (var property in properties)
        {
            var display = property.Module[(property.Module.LastIndexOf('-') + 1)..];
            result[$"{property.VehicleId}-{display}"] = property.Value!;
        }

        return result;
    }
}
