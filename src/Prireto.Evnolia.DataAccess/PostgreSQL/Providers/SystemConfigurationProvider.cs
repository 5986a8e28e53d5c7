/*
 * Keeps the summed product quantities per configuration and product type in a snapshot that lives
 * for one minute, and rebuilds it from the SystemConfigurations table through a new no-tracking
 * data context. GetTotalProducts asks the snapshot for the dictionary and passes Load as the way
 * to rebuild it. When that throws, the error is logged and the lookup falls back to the snapshot's
 * current dictionary. A missing key, or no dictionary at all, gives 0.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Prireto.Evnolia.DataAccess.Interfaces;
using Prireto.Evnolia.DataAccess.PostgreSQL.AppCode;
using Prireto.Evnolia.DataAccess.PostgreSQL.Interfaces;

namespace Prireto.Evnolia.DataAccess.PostgreSQL.Providers;

/// <summary>The quantities of the system configurations in memory, loaded again when a minute old.</summary>
public class SystemConfigurationProvider : ISystemConfigurationProvider
{
    private static readonly TimeSpan TimeToLive = TimeSpan.FromMinutes(1);

    private readonly IEvnoliaAssetDataContextFactory _dataContextFactory;
    private readonly ILogger<SystemConfigurationProvider> _logger;
    private readonly CachedSnapshot<IReadOnlyDictionary<(int ConfigId, int ProductTypeId), int>> _quantities = new(TimeToLive);

    public SystemConfigurationProvider(IEvnoliaAssetDataContextFactory dataContextFactory, ILoggerFactory loggerFactory)
    {
        _dataContextFactory = dataContextFactory;
        _logger = loggerFactory.CreateLogger<SystemConfigurationProvider>();
    }

    /// <summary>How many products of the product type the configuration has; 0 when none (or loading failed, logged).</summary>
    public int GetTotalProducts(int configId, int productTypeId)
    {
        IReadOnlyDictionary<(int ConfigId, int ProductTypeId), int>? quantities;
        try
        {
            quantities = _quantities.Get(Load);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "SystemConfigurationProvider: loading the system configurations failed: [{exceptionMessage}]",
                exception.Message);
            // Current can still be null when no load has succeeded yet; the null check below then
            // gives 0.
            quantities = _quantities.Current;
        }

        return quantities is not null && quantities.TryGetValue((configId, productTypeId), out var total) ? total : 0;
    }

    private IReadOnlyDictionary<(int ConfigId, int ProductTypeId), int> Load()
    {
        using var context = _dataContextFactory.Create(nameof(SystemConfigurationProvider));
        var rows = context.SystemConfigurations.AsNoTracking()
            .Select(x => new { x.ConfigId, ProductTypeId = x.ProductType.Id, x.Quantity })
            .ToList();
        // Rows that share a configuration and product type become one entry with the quantities
        // added: rows (5, 2, qty 3) and (5, 2, qty 4) give key (5, 2) with 7.
        return rows
            .GroupBy(x => (x.ConfigId, x.ProductTypeId))
            .ToDictionary(x => x.Key, x => x.Sum(item => item.Quantity));
    }
}
