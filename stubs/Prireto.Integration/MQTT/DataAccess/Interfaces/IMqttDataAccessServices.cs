// Stand-in for the maker's library Prireto.Integration.MQTT (not served by any registry): storing and reading MQTT messages.
using System.Linq.Expressions;
using Prireto.Integration.MQTT.DataAccess.Domain;
using Prireto.Integration.MQTT.Domain;

namespace Prireto.Integration.MQTT.DataAccess.Interfaces;

public interface IMqttDataAccessServices
{
    Task<IList<MTMqttHeartbeat>> LoadLatestHeartbeatsAsync();

    Task<IList<MTMqttHeartbeat>> LoadLatestHeartbeatsByOperatorAsync(string operatorKey);

    Task<IList<MTMqttHeartbeat>> LoadLatestHeartbeatsByVehicleAsync(string operatorKey, string vehicleNo);

    Task<IList<MTMqttAlert>> LoadLatestAlertsByOperatorAsync(string operatorKey);

    Task<IList<MTMqttDeviceServiceStatus>> LoadDeviceServiceStatusByOperatorAsync(string operatorKey);

    Task<IList<MTMqttDeviceVersion>> LoadDeviceVersionByOperatorAsync(string operatorKey);

    /// <summary>The latest stored message of each group of the messages that match <paramref name="where"/>.</summary>
    Task<IList<MTMqttMessage>> LoadLatestGroupedMessagesByCriteriaAsync(
        Expression<Func<MqttMessageDto, bool>> where,
        Expression<Func<MqttMessageDto, string>> groupBy);

    Task SaveMessageAsync(MTMqttMessage message);

    Task SaveMessagesBatchAsync(IList<MTMqttMessage> messages);

    Task SaveSystemConnectionMessageAsync(MTMqttSystemConnectionMessage message);

    Task UpsertLatestHeartbeatMessageAsync(MTMqttHeartbeat heartbeat);

    Task UpsertLatestHeartbeatMessageBatchAsync(IList<MTMqttHeartbeat> heartbeats);

    Task UpsertOnlinePeriodAsync(MTMqttHeartbeat heartbeat);

    Task UpsertOnlinePeriodBatchAsync(IList<MTMqttHeartbeat> heartbeats);

    Task UpsertLatestAlertMessageAsync(MTMqttAlert alert);

    Task UpsertLatestAlertMessageBatchAsync(IList<MTMqttAlert> alerts);

    Task UpsertDeviceServiceStatusBatchAsync(IList<MTMqttDeviceServiceStatus> statuses);

    Task UpsertDeviceVersionBatchAsync(IList<MTMqttDeviceVersion> versions);
}
