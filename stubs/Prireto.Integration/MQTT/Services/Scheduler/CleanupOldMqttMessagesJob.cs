// Stand-in for the maker's library Prireto.Integration.MQTT (not served by any registry): removes old stored MQTT messages.
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Prireto.Integration.MQTT.DataAccess.PostgreSQL;
using Prireto.Integration.MQTT.DataAccess.PostgreSQL.Interfaces;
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

    private readonly IMqttDataContextFactory _contextFactory;
    private readonly IConfiguration _configuration;
    private readonly ILogger<CleanupOldMqttMessagesJob> _logger;

    public CleanupOldMqttMessagesJob(IMqttDataContextFactory contextFactory, IConfiguration configuration,
        ILogger<CleanupOldMqttMessagesJob> logger)
    {
        _contextFactory = contextFactory;
        _configuration = configuration;
        _logger = logger;
    }

    public async Task Execute(IJobExecutionContext context)
    {
        var retentionDays = _configuration.GetValue("MqttClientSettings:MessageRetentionDays", DefaultRetentionDays);
        var cutoff = DateTime.UtcNow.AddDays(-Math.Max(retentionDays, 0));

        try
        {
            await using var dataContext = (MqttDataContext)_contextFactory.Create();
            var messages = await dataContext.Messages
                .Where(x => x.CreateDate < cutoff)
                .ExecuteDeleteAsync(context.CancellationToken);
            var periods = await dataContext.OnlinePeriods
                .Where(x => x.EndTime < cutoff)
                .ExecuteDeleteAsync(context.CancellationToken);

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
