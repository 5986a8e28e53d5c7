// Stand-in for the maker's library Prireto.Integration.NDOV (not served by any registry): removes old NDOV data.
using Microsoft.Extensions.Logging;
using Prireto.Integration.NDOV.DataAccess.Interfaces;
using Quartz;

namespace Prireto.Integration.NDOV.Services.API.Scheduler;

/// <summary>Deletes the vehicle messages older than <see cref="RetentionDays"/> days.</summary>
[DisallowConcurrentExecution]
public class NdovCleanupJob : IJob
{
    private const int RetentionDays = 7;

    private readonly INdovDataManagementServices _dataManagementServices;
    private readonly ILogger<NdovCleanupJob> _logger;

    public NdovCleanupJob(INdovDataManagementServices dataManagementServices, ILogger<NdovCleanupJob> logger)
    {
        _dataManagementServices = dataManagementServices;
        _logger = logger;
    }

    public async Task Execute(IJobExecutionContext context)
    {
        try
        {
            var removed = await _dataManagementServices.DeleteVehicleMessagesOlderThanAsync(DateTime.UtcNow.AddDays(-RetentionDays));
            _logger.LogInformation("NdovCleanupJob removed {removed} vehicle messages", removed);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "NdovCleanupJob failed: {message}", ex.Message);
        }
    }
}
