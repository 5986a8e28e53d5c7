/*
 * Serves display configurations from one immutable snapshot that holds the list and a lookup by
 * vehicle id. Readers take the snapshot without locking, and the first reader after it is cleared
 * loads it under the lock. Each clear bumps a version counter, and a load compares that counter
 * before keeping its result.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Prireto.Evnolia.DataAccess.Domain.Asset;
using Prireto.Evnolia.DataAccess.Interfaces;
using Prireto.Evnolia.DataAccess.PostgreSQL.Interfaces;

namespace Prireto.Evnolia.DataAccess.PostgreSQL.Providers;

/// <summary>
/// The display configurations in memory, loaded at first use after each <see cref="ClearCachedConfigurations"/>
/// (the change listener clears them on each change of the table). A clear waits for a load in progress and drops
/// it, so a load that overlaps a clear is served but not kept.
/// </summary>
public class DisplayConfigurationProvider : IDisplayConfigurationProvider
{
    private readonly IEvnoliaAssetDataContextFactory _dataContextFactory;
    private readonly ILogger<DisplayConfigurationProvider> _logger;
    private readonly object _loadLock = new();
    private volatile Snapshot? _snapshot;
    /// <summary>
    /// Counts the clears. A load reads it before querying and stores its snapshot only if the count
    /// is still the same afterwards.
    /// </summary>
    private int _version;

    public DisplayConfigurationProvider(IEvnoliaAssetDataContextFactory dataContextFactory, ILoggerFactory loggerFactory)
    {
        _dataContextFactory = dataContextFactory;
        _logger = loggerFactory.CreateLogger<DisplayConfigurationProvider>();
    }

    public IReadOnlyList<DisplayConfigurationDto> DisplayConfigurations => GetSnapshot().All;

    public IList<DisplayConfigurationDto> GetByVehicleId(string vehicleId)
    {
        // A lookup gives an empty sequence for a vehicle id it does not hold, so an unknown
        // vehicle yields an empty list rather than an exception.
        return GetSnapshot().ByVehicleId[vehicleId].ToList();
    }

    public void ClearCachedConfigurations()
    {
        // Taking the load lock makes a clear wait for a running load, then null the snapshot that
        // load stored, so the next read loads again.
        lock (_loadLock)
        {
            Interlocked.Increment(ref _version);
            _snapshot = null;
        }
    }

    private Snapshot GetSnapshot()
    {
        // Read once into a local so the null check and the return see the same snapshot.
        var snapshot = _snapshot;
        if (snapshot is not null)
        {
            return snapshot;
        }

        lock (_loadLock)
        {
            // Another thread may have finished a load while this one waited for the lock.
            if (_snapshot is not null)
            {
                return _snapshot;
            }

            var version = Volatile.Read(ref _version);
            try
            {
                using var context = _dataContextFactory.Create(nameof(DisplayConfigurationProvider));
                var configurations = context.DisplayConfigurations.AsNoTracking()
                    .OrderBy(x => x.VehicleId)
                    .ThenBy(x => x.DisplayName)
                    .ToList();
                snapshot = new Snapshot(configurations);
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, "DisplayConfigurationProvider: loading the display configurations failed: [{exceptionMessage}]",
                    exception.Message);
                // The empty snapshot is not stored, so the next read tries the database again.
                return new Snapshot([]);
            }

            if (version == Volatile.Read(ref _version))
            {
                _snapshot = snapshot;
            }

            return snapshot;
        }
    }

    private sealed class Snapshot
    {
        public Snapshot(IReadOnlyList<DisplayConfigurationDto> all)
        {
            All = all;
            // Grouped once per load, so each lookup by vehicle costs no scan of the list.
            ByVehicleId = all.ToLookup(x => x.VehicleId);
        }

        public IReadOnlyList<DisplayConfigurationDto> All { get; }
        public ILookup<string, DisplayConfigurationDto> ByVehicleId { get; }
    }
}
