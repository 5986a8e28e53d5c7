/*
 * Runs a scheduled cleanup of old GTFS realtime data. Each run waits until the GTFS static store
 * reports ready, then builds a new cleanup task from the injected cleanup services and logger
 * factory and awaits it. Quartz never runs two instances of this job definition at the same time.
 */
using Prireto.Integration.GTFS.DataAccess.Interfaces;
using Prireto.Integration.GTFS.DataAccess.Tasks;
using Microsoft.Extensions.Logging;
using Quartz;

namespace Prireto.Evnolia.Services.API.Services.Scheduler;

[DisallowConcurrentExecution]
public class CleanupOldRealtimeGtfsJob : IJob
{
    private IGTFSDataCleanupServices _gtfsCleanupServices;
    private readonly IGtfsStaticStore _gtfsStaticStore;
    private ILoggerFactory _loggerFactory;
    private readonly ILogger<CleanupOldRealtimeGtfsJob> _logger;

    public CleanupOldRealtimeGtfsJob(IGTFSDataCleanupServices gtfsCleanupServices, IGtfsStaticStore gtfsStaticStore, ILoggerFactory loggerFactory)
    {
        _gtfsCleanupServices = gtfsCleanupServices;
        _gtfsStaticStore = gtfsStaticStore;
        _loggerFactory = loggerFactory;
        _logger = _loggerFactory.CreateLogger<CleanupOldRealtimeGtfsJob>();
    }

    public async Task Execute(IJobExecutionContext context)
    {
        try
        {
            // This wait sits inside the try, so a failure while waiting is logged the same way as
            // a cleanup failure.
            await _gtfsStaticStore.WaitUntilReadyAsync();

            _logger.LogInformation("Execute job to cleanup old GTFS realtime feed");
            CleanUpOldRealtimeGTFSTask task = new CleanUpOldRealtimeGTFSTask(_gtfsCleanupServices, _loggerFactory);
            await task.ExecuteAsync();
        }
        catch (Exception ex)
        {
            // Exceptions are logged and not rethrown, so Quartz sees every run as completed.
            _logger.LogError(ex, message: "Error in cleanup old GTFS realtime data with message: [{errorMessage}]",
                ex.Message);
        }
    }
}
