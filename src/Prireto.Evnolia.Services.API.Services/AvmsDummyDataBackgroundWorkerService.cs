/*
 * Runs a hosted job that starts dummy AVMS data generation once when the host starts and then
 * completes. Failures are logged instead of rethrown, and both failure paths wait ten seconds
 * before the method returns.
 */
using Prireto.Evnolia.Services.API.Interfaces;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Prireto.Evnolia.Services.API.Services
{
    public class AvmsDummyDataBackgroundWorkerService : BackgroundService
    {
        private readonly IAvmsDummyDataService _avmsDummyDataService;
        private readonly ILogger<AvmsDummyDataBackgroundWorkerService> _logger;

        public AvmsDummyDataBackgroundWorkerService(
            IAvmsDummyDataService avmsDummyDataService,
            ILoggerFactory loggerFactory)
        {
            _avmsDummyDataService = avmsDummyDataService;
            _logger = loggerFactory.CreateLogger<AvmsDummyDataBackgroundWorkerService>();
        }

        /// <summary>
        /// The try body runs once with no loop, so nothing is retried after a wait.
        /// </summary>
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            try
            {
                _logger.LogInformation("AvmsDummyDataBackgroundWorkerService.ExecuteAsync");
                await _avmsDummyDataService.GenerateAndPushDummyDataAsync();
            }
            catch (Npgsql.NpgsqlException ex) when (ex.Message.Contains("timeout", StringComparison.OrdinalIgnoreCase))
            {
                // Only Npgsql exceptions whose message contains "timeout", in any letter case,
                // reach this path; other Npgsql errors go to the general handler.
                _logger.LogWarning("DB connection pool exhausted: {Message}", ex.Message);
                // Pool is maxed — back off until connections are freed
                await Task.Delay(TimeSpan.FromSeconds(10), stoppingToken);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Unhandled exception in background worker");
                // Passing stoppingToken lets host shutdown cut the wait short, which ends the
                // method with a cancellation exception.
                await Task.Delay(TimeSpan.FromSeconds(10), stoppingToken); // rate-limit on failure
            }
        }
    }
}
