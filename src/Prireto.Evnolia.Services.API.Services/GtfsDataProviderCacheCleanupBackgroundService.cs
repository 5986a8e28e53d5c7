/*
 * Every five minutes, asks the GTFS data provider to evict expired cache entries and logs how many
 * were removed, until the host stops.
 */
using Prireto.Evnolia.DataAccess.Interfaces;
using Prireto.Evnolia.Domain.Settings;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Prireto.Evnolia.Services.API.Services
{
    public sealed class GtfsDataProviderCacheCleanupBackgroundService : BackgroundService
    {
        private IGtfsDataProvider _gtfsDataProvider;
        private readonly ILogger<GtfsDataProviderCacheCleanupBackgroundService> _logger;
        
        public GtfsDataProviderCacheCleanupBackgroundService(IGtfsDataProvider gtfsDataProvider, ILoggerFactory loggerFactory)
        {
            _gtfsDataProvider = gtfsDataProvider;
            _logger = loggerFactory.CreateLogger<GtfsDataProviderCacheCleanupBackgroundService>();
        }

        protected override async System.Threading.Tasks.Task ExecuteAsync(CancellationToken stoppingToken)
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                // The delay comes first, so the first eviction happens five minutes after start. A
                // cancellation during the delay throws and ends the loop.
                await Task.Delay(TimeSpan.FromMinutes(5), stoppingToken);

                // Passes three ages of 5, 10 and 15 minutes, and treats the return value as the
                // count of evicted entries.
                var delta = _gtfsDataProvider.EvictExpiredCache(
                    TimeSpan.FromMinutes(5), 
                    TimeSpan.FromMinutes(10),
                    TimeSpan.FromMinutes(15));

                // Nothing is logged when the count is zero.
                if (delta > 0)
                    _logger.LogDebug("Evicted {count} GTFS provider cache entries", delta);
            }
        }
    }
}
