/*
 * Keeps a train-to-LRV mapping refreshed in the cache while the host runs. ExecuteAsync reads the
 * interval once, starts RunPeriodicTaskAsync without awaiting it, then waits for shutdown. Each
 * loop pass fetches the mapping and stores it under the "LRVList" key. Failures are logged and
 * followed by an extra back-off before the normal interval.
 */
using Prireto.Evnolia.Services.API.Interfaces;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Prireto.Common.Abstractions.Caching;
using Npgsql;

namespace Prireto.Evnolia.Services.API.Services
{
    public class LRVManagerBackgroundWorkerService : BackgroundService
    {
        private readonly ILRVManagerServices _lrvManagerServices;
        private readonly ILRVManagerSettingsProvider _settingsProvider;
        private readonly ILogger<LRVManagerBackgroundWorkerService> _logger;
        private ICacheService _cacheService;
        public LRVManagerBackgroundWorkerService(
            ILRVManagerSettingsProvider settingsProvider,
        ILRVManagerServices lrvManagerServices,
            ICacheService cacheService,
            ILoggerFactory loggerFactory)
        {
            _lrvManagerServices = lrvManagerServices;
            _cacheService = cacheService;
            _settingsProvider = settingsProvider;
            _logger = loggerFactory.CreateLogger<LRVManagerBackgroundWorkerService>(); 
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            _logger.LogInformation("LRVManagerBackgroundWorkerService.ExecuteAsync");
            var lrvSettings = _settingsProvider.Get();
            // BackgroundInterval is taken as seconds and stays fixed for the host's lifetime;
            // because the task is not awaited, the loop runs alongside the wait below.
            RunPeriodicTaskAsync(TimeSpan.FromSeconds(lrvSettings.BackgroundInterval), stoppingToken);


            // Keeps ExecuteAsync pending until the stop token fires, which ends the delay with a
            // cancellation exception.
            await Task.Delay(Timeout.Infinite, stoppingToken);
        }

        /// <summary>
        /// Get the train to LRV mapping, store it in cache.
        /// </summary>
        private async Task RunPeriodicTaskAsync(TimeSpan interval, CancellationToken stoppingToken)
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    // The linked token fires after 3 seconds or at shutdown, so a slow fetch or
                    // cache write is cut off; a cancellation this raises falls into the general
                    // catch below.
                    using var cts = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
                    cts.CancelAfter(TimeSpan.FromSeconds(3));

                    var getLrvResult = await _lrvManagerServices.GetTrainMappedToLrvAsync(cts.Token);
                    await _cacheService.SetAsync("LRVList", getLrvResult, cts.Token);
                }
                catch (NpgsqlException ex) when (ex.Message.Contains("timeout", StringComparison.OrdinalIgnoreCase))
                {
                    _logger.LogWarning("DB connection pool exhausted: {Message}", ex.Message);
                    // A failed pass waits 10 seconds plus the regular interval, e.g. 10 + 30 = 40
                    // seconds when BackgroundInterval is 30.
                    await Task.Delay(TimeSpan.FromSeconds(10), stoppingToken);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Unhandled exception in background worker");
                    await Task.Delay(TimeSpan.FromSeconds(10), stoppingToken);
                }

                await Task.Delay(interval, stoppingToken);
            }
        }
    }
}
