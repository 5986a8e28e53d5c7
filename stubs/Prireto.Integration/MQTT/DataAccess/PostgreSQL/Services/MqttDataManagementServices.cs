// Stand-in for the maker's library Prireto.Integration.MQTT (not served by any registry): managing the stored MQTT messages in PostgreSQL.
using Microsoft.EntityFrameworkCore;
using Prireto.Integration.MQTT.DataAccess.Interfaces;
using Prireto.Integration.MQTT.DataAccess.PostgreSQL.Interfaces;

namespace Prireto.Integration.MQTT.DataAccess.PostgreSQL.Services;

public class MqttDataManagementServices : IMqttDataManagementServices
{
    private readonly IMqttDataContextFactory _contextFactory;

    public MqttDataManagementServices(IMqttDataContextFactory contextFactory)
    {
        _contextFactory = contextFactory;
    }

    public async Task<(int Messages, int OnlinePeriods)> DeleteOlderThanAsync(DateTime cutoff, CancellationToken cancellationToken)
    {
        await using var context = (MqttDataContext)_contextFactory.Create();
        var messages = await context.Messages.Where(x => x.CreateDate < cutoff).ExecuteDeleteAsync(cancellationToken);
        var onlinePeriods = await context.OnlinePeriods.Where(x => x.EndTime < cutoff).ExecuteDeleteAsync(cancellationToken);
        return (messages, onlinePeriods);
    }
}
