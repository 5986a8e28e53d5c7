// Stand-in for the maker's library Prireto.Integration.MQTT (not served by any registry): removes old stored MQTT messages.
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Prireto.Integration.MQTT.DataAccess.Interfaces;
using Quartz;

namespace Prireto.Integration.MQTT.Services.Scheduler;

/// <summary>
/// Deletes the stored generic messages and the closed online periods older than
/// <c>MqttClientSettings:MessageRetentionDays</c> days (7 when not set).
/// </summary>
[DisallowConcurrentExecution]
public class CleanupOldMqttMessagesJob : IJob
{
    public const int DefaultRetentionDays = 7;

    private readonly IMqttDataManagementServices _dataManagementServices;
    private readonly IConfiguration _configuration;
    private readonly ILogger<CleanupOldMqttMessagesJob> _logger;

    public CleanupOldMqttMessagesJob(IMqttDataManagementServices dataManagementServices, IConfiguration configuration,
        ILogger<CleanupOldMqttMessagesJob> logger)
    {
        _dataManagementServices = dataManagementServices;
        _configuration = configuration;
        _logger = logger;
    }

    public async Task Execute(IJobExecutionContext context)
    {
        var retentionDays = _configuration.GetValue("MqttClientSettings:MessageRetentionDays", DefaultRetentionDays);
        var cutoff = DateTime.UtcNow.AddDays(-Math.Max(retentionDays, 0));

        try
        {
            var (messages, periods) = await _dataManagementServices.DeleteOlderThanAsync(cutoff, context.CancellationToken);

            _logger.LogInformation(
                "CleanupOldMqttMessagesJob removed {messages} messages and {periods} online periods older than {cutoff:O}",
                messages, periods, cutoff);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            _logger.LogError(exception, "CleanupOldMqttMessagesJob failed: {message}", exception.Message);
            throw new JobExecutionException(exception, refireImmediately: false);
        }
    }
}
