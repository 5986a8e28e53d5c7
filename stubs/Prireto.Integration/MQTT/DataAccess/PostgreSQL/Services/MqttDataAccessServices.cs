// Stand-in for the maker's library Prireto.Integration.MQTT (not served by any registry): storing and reading MQTT messages in PostgreSQL.
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Prireto.Integration.MQTT.DataAccess.Domain;
using Prireto.Integration.MQTT.DataAccess.Interfaces;
using Prireto.Integration.MQTT.DataAccess.PostgreSQL.AppCode;
using Prireto.Integration.MQTT.DataAccess.PostgreSQL.Interfaces;
using Prireto.Integration.MQTT.Domain;
using Prireto.Integration.MQTT.Interfaces;

namespace Prireto.Integration.MQTT.DataAccess.PostgreSQL.Services;

/// <summary>
/// Stores the messages of the vehicles in the <c>mqtt</c> schema: every generic message, the latest heartbeat and
/// alert of each device (topic), the online periods of each device (heartbeats less than the online indicator
/// apart extend one period), the broker's bridge connection states, and the latest service status and component
/// version of each device. Operators compare without case (topics carry <c>via</c>, the settings <c>VIA</c>).
/// </summary>
public class MqttDataAccessServices : IMqttDataAccessServices
{
    private const int DefaultOnlineGapSeconds = 300;

    private readonly IMqttDataContextFactory _contextFactory;
    private readonly IMqttClientSettingsProvider _settingsProvider;

    public MqttDataAccessServices(IMqttDataContextFactory contextFactory, IMqttClientSettingsProvider settingsProvider)
    {
        _contextFactory = contextFactory;
        _settingsProvider = settingsProvider;
    }

    public async Task<IList<MTMqttHeartbeat>> LoadLatestHeartbeatsAsync()
    {
        await using var context = CreateContext();
        var records = await context.LatestHeartbeatRecords.AsNoTracking().ToListAsync();
        return records.Select(ToHeartbeat).ToList();
    }

    public async Task<IList<MTMqttHeartbeat>> LoadLatestHeartbeatsByOperatorAsync(string operatorKey)
    {
        var key = operatorKey.ToLower();
        await using var context = CreateContext();
        var records = await context.LatestHeartbeatRecords.AsNoTracking()
            .Where(x => x.OperatorId.ToLower() == key)
            .ToListAsync();
        return records.Select(ToHeartbeat).ToList();
    }

    public async Task<IList<MTMqttHeartbeat>> LoadLatestHeartbeatsByVehicleAsync(string operatorKey, string vehicleNo)
    {
        var key = operatorKey.ToLower();
        await using var context = CreateContext();
        var records = await context.LatestHeartbeatRecords.AsNoTracking()
            .Where(x => x.OperatorId.ToLower() == key && x.VehicleId == vehicleNo)
            .ToListAsync();
        return records.Select(ToHeartbeat).ToList();
    }

    public async Task<IList<MTMqttAlert>> LoadLatestAlertsByOperatorAsync(string operatorKey)
    {
        var key = operatorKey.ToLower();
        await using var context = CreateContext();
        var records = await context.LatestAlerts.AsNoTracking()
            .Where(x => x.OperatorId.ToLower() == key)
            .ToListAsync();
        return records.Select(ToAlert).ToList();
    }

    public async Task<IList<MTMqttDeviceServiceStatus>> LoadDeviceServiceStatusByOperatorAsync(string operatorKey)
    {
        var key = operatorKey.ToLower();
        await using var context = CreateContext();
        var records = await context.DeviceServiceStatuses.AsNoTracking()
            .Where(x => x.OperatorId.ToLower() == key)
            .ToListAsync();
        return records.Select(x => new MTMqttDeviceServiceStatus(
                new MTMqttMessage
                {
                    Topic = x.Topic,
                    OperatorId = x.OperatorId,
                    VehicleId = x.VehicleId,
                    UnitTokenId = x.UnitTokenId,
                    CreateDate = x.CreateDate
                },
                x.ServiceName, x.ServiceStatus, x.ServiceVersion, x.ServiceJson, x.DeviceTime))
            .ToList();
    }

    public async Task<IList<MTMqttDeviceVersion>> LoadDeviceVersionByOperatorAsync(string operatorKey)
    {
        var key = operatorKey.ToLower();
        await using var context = CreateContext();
        var records = await context.DeviceVersions.AsNoTracking()
            .Where(x => x.OperatorId.ToLower() == key)
            .ToListAsync();
        return records.Select(x => new MTMqttDeviceVersion(x.Topic, x.ParentId, x.OperatorId, x.VehicleId, x.UnitTokenId,
                x.DirectionId, x.ComponentName, x.ComponentVersion, x.ComponentJson, x.DeviceTime, x.TimeStampTz,
                x.CreateDate))
            .ToList();
    }

    public async Task<IList<MTMqttMessage>> LoadLatestGroupedMessagesByCriteriaAsync(
        Expression<Func<MqttMessageDto, bool>> where,
        Expression<Func<MqttMessageDto, string>> groupBy)
    {
        await using var context = CreateContext();
        var latest = await context.Messages.AsNoTracking()
            .Where(where)
            .GroupBy(groupBy)
            .Select(group => group.OrderByDescending(x => x.CreateDate).First())
            .ToListAsync();
        return latest.Select(x => x.ToMTMqttMessage()).ToList();
    }

    public Task SaveMessageAsync(MTMqttMessage message) => SaveMessagesBatchAsync([message]);

    public async Task SaveMessagesBatchAsync(IList<MTMqttMessage> messages)
    {
        if (messages.Count == 0)
        {
            return;
        }

        await using var context = CreateContext();
        context.Messages.AddRange(messages.Select(ToDto));
        await context.SaveChangesAsync();
    }

    public async Task SaveSystemConnectionMessageAsync(MTMqttSystemConnectionMessage message)
    {
        var now = DateTime.UtcNow;
        await using var context = CreateContext();
        await context.Database.ExecuteSqlInterpolatedAsync($"""
            INSERT INTO mqtt.system_connections (topic, payload, last_update) VALUES ({message.Topic}, {message.Payload}, {now})
            ON CONFLICT (topic) DO UPDATE SET payload = EXCLUDED.payload, last_update = EXCLUDED.last_update
            """);
    }

    public Task UpsertLatestHeartbeatMessageAsync(MTMqttHeartbeat heartbeat) =>
        UpsertLatestHeartbeatMessageBatchAsync([heartbeat]);

    public async Task UpsertLatestHeartbeatMessageBatchAsync(IList<MTMqttHeartbeat> heartbeats)
    {
        if (heartbeats.Count == 0)
        {
            return;
        }

        await using var context = CreateContext();
        await using var transaction = await context.Database.BeginTransactionAsync();
        foreach (var heartbeat in heartbeats)
        {
            var m = Columns.From(heartbeat, heartbeat.LastUpdate);
            await context.Database.ExecuteSqlInterpolatedAsync($"""
                INSERT INTO mqtt.latest_heartbeats (topic, parent_id, operator_id, vehicle_id, unit_token_id, direction_id,
                    xtr_topic_part1, xtr_topic_part2, message_type, payload_json, time_stamp, time_stamp_tz, create_date,
                    last_update, uptime, warning_count)
                VALUES ({m.Topic}, {m.ParentId}, {m.OperatorId}, {m.VehicleId}, {m.UnitTokenId}, {m.DirectionId},
                    {m.XtrTopicPart1}, {m.XtrTopicPart2}, {m.MessageType}, {m.PayloadJson}, {m.TimeStamp}, {m.TimeStampTz},
                    {m.CreateDate}, {m.LastUpdate}, {heartbeat.Uptime}, {heartbeat.WarningCount})
                ON CONFLICT (topic) DO UPDATE SET parent_id = EXCLUDED.parent_id, operator_id = EXCLUDED.operator_id,
                    vehicle_id = EXCLUDED.vehicle_id, unit_token_id = EXCLUDED.unit_token_id, direction_id = EXCLUDED.direction_id,
                    xtr_topic_part1 = EXCLUDED.xtr_topic_part1, xtr_topic_part2 = EXCLUDED.xtr_topic_part2,
                    message_type = EXCLUDED.message_type, payload_json = EXCLUDED.payload_json, time_stamp = EXCLUDED.time_stamp,
                    time_stamp_tz = EXCLUDED.time_stamp_tz, create_date = EXCLUDED.create_date, last_update = EXCLUDED.last_update,
                    uptime = EXCLUDED.uptime, warning_count = EXCLUDED.warning_count
                WHERE mqtt.latest_heartbeats.last_update <= EXCLUDED.last_update
                """);
        }

        await transaction.CommitAsync();
    }

    public Task UpsertOnlinePeriodAsync(MTMqttHeartbeat heartbeat) => UpsertOnlinePeriodBatchAsync([heartbeat]);

    public async Task UpsertOnlinePeriodBatchAsync(IList<MTMqttHeartbeat> heartbeats)
    {
        if (heartbeats.Count == 0)
        {
            return;
        }

        var onlineIndicatorSecond = _settingsProvider.Get().OnlineIndicatorSecond;
        double gapSeconds = onlineIndicatorSecond > 0 ? onlineIndicatorSecond : DefaultOnlineGapSeconds;

        await using var context = CreateContext();
        await using var transaction = await context.Database.BeginTransactionAsync();
        foreach (var heartbeat in heartbeats)
        {
            var seenAt = Columns.From(heartbeat, heartbeat.LastUpdate).LastUpdate;
            var extended = await context.Database.ExecuteSqlInterpolatedAsync($"""
                UPDATE mqtt.online_periods SET end_time = GREATEST(end_time, {seenAt})
                WHERE id = (SELECT id FROM mqtt.online_periods WHERE topic = {heartbeat.Topic} ORDER BY end_time DESC LIMIT 1)
                  AND end_time >= {seenAt} - make_interval(secs => {gapSeconds})
                """);
            if (extended == 0)
            {
                await context.Database.ExecuteSqlInterpolatedAsync($"""
                    INSERT INTO mqtt.online_periods (topic, operator_id, vehicle_id, unit_token_id, start_time, end_time)
                    VALUES ({heartbeat.Topic}, {heartbeat.OperatorId}, {heartbeat.VehicleId}, {heartbeat.UnitTokenId}, {seenAt}, {seenAt})
                    """);
            }
        }

        await transaction.CommitAsync();
    }

    public Task UpsertLatestAlertMessageAsync(MTMqttAlert alert) => UpsertLatestAlertMessageBatchAsync([alert]);

    public async Task UpsertLatestAlertMessageBatchAsync(IList<MTMqttAlert> alerts)
    {
        if (alerts.Count == 0)
        {
            return;
        }

        await using var context = CreateContext();
        await using var transaction = await context.Database.BeginTransactionAsync();
        foreach (var alert in alerts)
        {
            var m = Columns.From(alert, alert.LastUpdate);
            await context.Database.ExecuteSqlInterpolatedAsync($"""
                INSERT INTO mqtt.latest_alerts (topic, parent_id, operator_id, vehicle_id, unit_token_id, direction_id,
                    xtr_topic_part1, xtr_topic_part2, message_type, payload_json, time_stamp, time_stamp_tz, create_date, last_update)
                VALUES ({m.Topic}, {m.ParentId}, {m.OperatorId}, {m.VehicleId}, {m.UnitTokenId}, {m.DirectionId},
                    {m.XtrTopicPart1}, {m.XtrTopicPart2}, {m.MessageType}, {m.PayloadJson}, {m.TimeStamp}, {m.TimeStampTz},
                    {m.CreateDate}, {m.LastUpdate})
                ON CONFLICT (topic) DO UPDATE SET parent_id = EXCLUDED.parent_id, operator_id = EXCLUDED.operator_id,
                    vehicle_id = EXCLUDED.vehicle_id, unit_token_id = EXCLUDED.unit_token_id, direction_id = EXCLUDED.direction_id,
                    xtr_topic_part1 = EXCLUDED.xtr_topic_part1, xtr_topic_part2 = EXCLUDED.xtr_topic_part2,
                    message_type = EXCLUDED.message_type, payload_json = EXCLUDED.payload_json, time_stamp = EXCLUDED.time_stamp,
                    time_stamp_tz = EXCLUDED.time_stamp_tz, create_date = EXCLUDED.create_date, last_update = EXCLUDED.last_update
                WHERE mqtt.latest_alerts.last_update <= EXCLUDED.last_update
                """);
        }

        await transaction.CommitAsync();
    }

    public async Task UpsertDeviceServiceStatusBatchAsync(IList<MTMqttDeviceServiceStatus> statuses)
    {
        if (statuses.Count == 0)
        {
            return;
        }

        await using var context = CreateContext();
        await using var transaction = await context.Database.BeginTransactionAsync();
        foreach (var status in statuses)
        {
            var deviceTime = MqttDataContext.ToUtc(status.DeviceTime);
            var createDate = MqttDataContext.ToUtc(status.CreateDate);
            await context.Database.ExecuteSqlInterpolatedAsync($"""
                INSERT INTO mqtt.device_service_statuses (vehicle_id, unit_token_id, service_name, topic, operator_id,
                    service_status, service_version, service_json, device_time, create_date)
                VALUES ({status.VehicleId}, {status.UnitTokenId}, {status.ServiceName}, {status.Topic}, {status.OperatorId},
                    {status.ServiceStatus}, {status.ServiceVersion}, {status.ServiceJson}, {deviceTime}, {createDate})
                ON CONFLICT (vehicle_id, unit_token_id, service_name) DO UPDATE SET topic = EXCLUDED.topic,
                    operator_id = EXCLUDED.operator_id, service_status = EXCLUDED.service_status,
                    service_version = EXCLUDED.service_version, service_json = EXCLUDED.service_json,
                    device_time = EXCLUDED.device_time, create_date = EXCLUDED.create_date
                WHERE mqtt.device_service_statuses.device_time <= EXCLUDED.device_time
                """);
        }

        await transaction.CommitAsync();
    }

    public async Task UpsertDeviceVersionBatchAsync(IList<MTMqttDeviceVersion> versions)
    {
        if (versions.Count == 0)
        {
            return;
        }

        await using var context = CreateContext();
        await using var transaction = await context.Database.BeginTransactionAsync();
        foreach (var version in versions)
        {
            var deviceTime = MqttDataContext.ToUtc(version.DeviceTime);
            var createDate = MqttDataContext.ToUtc(version.CreateDate);
            var timeStampTz = version.TimeStampTz.ToUniversalTime();
            await context.Database.ExecuteSqlInterpolatedAsync($"""
                INSERT INTO mqtt.device_versions (vehicle_id, unit_token_id, component_name, topic, parent_id, operator_id,
                    direction_id, component_version, component_json, device_time, time_stamp_tz, create_date)
                VALUES ({version.VehicleId}, {version.UnitTokenId}, {version.ComponentName}, {version.Topic}, {version.ParentId},
                    {version.OperatorId}, {version.DirectionId}, {version.ComponentVersion}, {version.ComponentJson}, {deviceTime},
                    {timeStampTz}, {createDate})
                ON CONFLICT (vehicle_id, unit_token_id, component_name) DO UPDATE SET topic = EXCLUDED.topic,
                    parent_id = EXCLUDED.parent_id, operator_id = EXCLUDED.operator_id, direction_id = EXCLUDED.direction_id,
                    component_version = EXCLUDED.component_version, component_json = EXCLUDED.component_json,
                    device_time = EXCLUDED.device_time, time_stamp_tz = EXCLUDED.time_stamp_tz, create_date = EXCLUDED.create_date
                WHERE mqtt.device_versions.device_time <= EXCLUDED.device_time
                """);
        }

        await transaction.CommitAsync();
    }

    private MqttDataContext CreateContext() => (MqttDataContext)_contextFactory.Create();

    private static MTMqttHeartbeat ToHeartbeat(LatestHeartbeatRecord x)
    {
        var heartbeat = new MTMqttHeartbeat { LastUpdate = x.LastUpdate, Uptime = x.Uptime, WarningCount = x.WarningCount };
        MTMqttMessageCopier.CopyTo(x, heartbeat);
        return heartbeat;
    }

    private static MTMqttAlert ToAlert(LatestAlertRecord x)
    {
        var alert = new MTMqttAlert { LastUpdate = x.LastUpdate };
        MTMqttMessageCopier.CopyTo(x, alert);
        return alert;
    }

    private static MqttMessageDto ToDto(MTMqttMessage message)
    {
        var m = Columns.From(message, message.CreateDate);
        return new MqttMessageDto
        {
            Topic = m.Topic,
            ParentId = m.ParentId,
            OperatorId = m.OperatorId,
            VehicleId = m.VehicleId,
            UnitTokenId = m.UnitTokenId,
            DirectionId = m.DirectionId,
            XtrTopicPart1 = m.XtrTopicPart1,
            XtrTopicPart2 = m.XtrTopicPart2,
            MessageType = m.MessageType,
            PayloadJson = m.PayloadJson,
            TimeStamp = m.TimeStamp,
            TimeStampTz = m.TimeStampTz,
            CreateDate = m.CreateDate
        };
    }

    /// <summary>
    /// The column values of a message with its times in UTC: a missing create date or last update falls back on the
    /// message's time stamp, then on now.
    /// </summary>
    private sealed record Columns(string Topic, string ParentId, string OperatorId, string VehicleId, string UnitTokenId,
        string DirectionId, string XtrTopicPart1, string XtrTopicPart2, string MessageType, string PayloadJson,
        DateTime TimeStamp, DateTimeOffset TimeStampTz, DateTime CreateDate, DateTime LastUpdate)
    {
        public static Columns From(MTMqttMessage message, DateTime lastUpdate)
        {
            var now = DateTime.UtcNow;
            var timeStamp = message.TimeStamp == default ? now : MqttDataContext.ToUtc(message.TimeStamp);
            var createDate = message.CreateDate == default ? timeStamp : MqttDataContext.ToUtc(message.CreateDate);
            var seenAt = lastUpdate == default ? createDate : MqttDataContext.ToUtc(lastUpdate);
            var timeStampTz = message.TimeStampTz == default
                ? new DateTimeOffset(timeStamp, TimeSpan.Zero)
                : message.TimeStampTz.ToUniversalTime();

            return new Columns(message.Topic, message.ParentId ?? string.Empty, message.OperatorId ?? string.Empty,
                message.VehicleId ?? string.Empty, message.UnitTokenId ?? string.Empty, message.DirectionId ?? string.Empty,
                message.XtrTopicPart1 ?? string.Empty, message.XtrTopicPart2 ?? string.Empty,
                message.MessageType ?? string.Empty, message.PayloadJson ?? string.Empty, timeStamp, timeStampTz, createDate,
                seenAt);
        }
    }
}
