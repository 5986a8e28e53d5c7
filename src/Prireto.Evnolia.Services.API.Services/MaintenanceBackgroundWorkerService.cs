/*
 * Hosted background worker that starts the maintenance dashboard jobs at startup and keeps each
 * one repeating on its own timer until the host stops. The intervals, in seconds, are read once
 * from settings. The gateway check runs a single time, while the WiFi, SSH, cache save, NDOV
 * update, dashboard build and config refetch jobs each get an independent loop through
 * RunPeriodicTaskAsync. The loops are started without being awaited, so a slow or failing job
 * never delays the others, and ExecuteAsync then waits on the stopping token.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Prireto.Evnolia.Services.API.Interfaces;
using Prireto.Evnolia.Services.API.Services;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Npgsql;

namespace Prireto.Evnolia.Services.API.Services;

public class MaintenanceBackgroundWorkerService : BackgroundService
{
    private readonly IMaintenanceDashboardServices _maintenanceServices;
	private readonly IMaintenanceDashboardSettingsProvider _settingsProvider;
    private readonly ILogger<MaintenanceBackgroundWorkerService> _logger;

    public MaintenanceBackgroundWorkerService(IMaintenanceDashboardServices maintenanceServices, IMaintenanceDashboardSettingsProvider settingsProvider, ILoggerFactory loggerFactory)
    {
        _maintenanceServices = maintenanceServices;
        _settingsProvider = settingsProvider;
		_logger = loggerFactory.CreateLogger<MaintenanceBackgroundWorkerService>();
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            _logger.LogInformation("MaintenanceBackgroundWorkerService.ExecuteAsync");

            var settings = _settingsProvider.Get();
            // These intervals stay fixed for the life of this worker; the WiFi and SSH checks both
            // use the SSH interval.
            var sshInterval = TimeSpan.FromSeconds(settings.SSHInterval);
            var saveCacheInterval = TimeSpan.FromSeconds(settings.SaveCacheInterval);
            var ndovInterval = TimeSpan.FromSeconds(settings.NDOVInterval);
            var dashBoardInterval = TimeSpan.FromSeconds(settings.BuildDashboardInterval);
            var refetchConfigInterval = TimeSpan.FromSeconds(settings.RefetchConfigDataInterval);

            //start immediately
            Task.Run(() => _maintenanceServices.RunCheckGatewayAsync());

            // Start independent periodic loops
            RunPeriodicTaskAsync(sshInterval, _maintenanceServices.RunCheckWiFiAsync, stoppingToken);
            RunPeriodicTaskAsync(sshInterval, _maintenanceServices.RunCheckSSHAsync, stoppingToken);
            RunPeriodicTaskAsync(saveCacheInterval, _maintenanceServices.RunSaveCacheAsync, stoppingToken);
            RunPeriodicTaskAsync(ndovInterval, _maintenanceServices.RunUpdateNDOVAsync, stoppingToken);
            RunPeriodicTaskAsync(dashBoardInterval, _maintenanceServices.RunBuildDashboardAsync, stoppingToken);
            RunPeriodicTaskAsync(refetchConfigInterval, _maintenanceServices.RefetchConfigDataIntervalAsync, stoppingToken);

            // Prevent ExecuteAsync from exiting
            await Task.Delay(Timeout.Infinite, stoppingToken);
        }
        catch (NpgsqlException nex) when (nex.Message.Contains("timeout", StringComparison.OrdinalIgnoreCase))
        {
            // Reached only if the setup above throws; after logging and a ten second pause the
            // method returns without restarting anything.
            _logger.LogWarning("DB connection pool exhausted: {Message}", nex.Message);
            await Task.Delay(TimeSpan.FromSeconds(10), stoppingToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // OperationCanceledException from host shutdown is excluded by the filter, so it
            // propagates as a normal stop.
            _logger.LogError(ex, "Unhandled exception in background worker");
            await Task.Delay(TimeSpan.FromSeconds(10), stoppingToken);
        }
    }

    /// <summary>
    /// Repeats until stoppingToken is cancelled, logging and swallowing any exception from action
    /// so that one failure does not end the loop.
    /// </summary>
    private async Task RunPeriodicTaskAsync(TimeSpan interval, Func<Task> action, CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            // The interval runs from the start of the action; the next run waits for both
            var delay = Task.Delay(interval, stoppingToken);
            try
            {
                // Because the delay was started before this call, a 30 second interval with a 10
                // second action starts the next run at 30 seconds, while a 45 second action starts
                // it immediately at 45 seconds.
                await Task.Run(action, stoppingToken);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in periodic task: {exceptionMessage}", ex.Message);
            }

            // On cancellation this await throws, which ends the loop.
            await delay;
        }
    }
}
