// Stand-in for the maker's library Prireto.Integration.GTFS (not served by any registry): the cleanup of the stored realtime feeds.
using Microsoft.Extensions.Logging;
using Prireto.Integration.GTFS.DataAccess.Interfaces;

namespace Prireto.Integration.GTFS.DataAccess.Tasks;

/// <summary>Removes the realtime feeds received more than <see cref="Retention"/> ago.</summary>
public class CleanUpOldRealtimeGTFSTask
{
    private static readonly TimeSpan Retention = TimeSpan.FromDays(1);

    private readonly IGTFSDataCleanupServices _cleanupServices;
    private readonly ILogger<CleanUpOldRealtimeGTFSTask> _logger;

    public CleanUpOldRealtimeGTFSTask(IGTFSDataCleanupServices cleanupServices, ILoggerFactory loggerFactory)
    {
        _cleanupServices = cleanupServices;
        _logger = loggerFactory.CreateLogger<CleanUpOldRealtimeGTFSTask>();
    }

    public async Task ExecuteAsync()
    {
        var removed = await _cleanupServices.DeleteRealtimeFeedsBeforeAsync(DateTime.UtcNow - Retention);
        _logger.LogInformation("Removed {count} realtime feeds older than {retention}", removed, Retention);
    }
}
