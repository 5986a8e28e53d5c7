// Stand-in for the maker's library Prireto.Integration.MQTT (not served by any registry): the stored rows of the mqtt schema.
using Prireto.Integration.MQTT.Domain;

namespace Prireto.Integration.MQTT.DataAccess.PostgreSQL;

/// <summary>The columns every stored message row has: those of the message it stores (topic parts, payload and times),
/// a message whose topic was valid, and when it was stored.</summary>
public abstract class MqttStoredMessageRecord : MTMqttMessage
{
    protected MqttStoredMessageRecord() => IsValidTopic = true;

    public DateTime LastUpdate { get; set; }
}

/// <summary>mqtt.latest_heartbeats: the latest heartbeat of each device (topic).</summary>
public class LatestHeartbeatRecord : MqttStoredMessageRecord
{
    public long Uptime { get; set; }
    public int WarningCount { get; set; }
}

/// <summary>mqtt.latest_alerts: the latest alert of each device (topic).</summary>
public class LatestAlertRecord : MqttStoredMessageRecord
{
}

/// <summary>mqtt.online_periods: the spans of time a device sent heartbeats without a gap.</summary>
public class OnlinePeriodRecord
{
    public long Id { get; set; }
    public string Topic { get; set; } = string.Empty;
    public string OperatorId { get; set; } = string.Empty;
    public string VehicleId { get; set; } = string.Empty;
    public string UnitTokenId { get; set; } = string.Empty;
    public DateTime StartTime { get; set; }
    public DateTime EndTime { get; set; }
}

/// <summary>mqtt.device_service_statuses: the latest status of each service of a device.</summary>
public class DeviceServiceStatusRecord
{
    public string VehicleId { get; set; } = string.Empty;
    public string UnitTokenId { get; set; } = string.Empty;
    public string ServiceName { get; set; } = string.Empty;
    public string Topic { get; set; } = string.Empty;
    public string OperatorId { get; set; } = string.Empty;
    public string ServiceStatus { get; set; } = string.Empty;
    public string ServiceVersion { get; set; } = string.Empty;
    public string ServiceJson { get; set; } = string.Empty;
    public DateTime DeviceTime { get; set; }
    public DateTime CreateDate { get; set; }
}

/// <summary>mqtt.device_versions: the latest version of each component of a device.</summary>
public class DeviceVersionRecord
{
    public string VehicleId { get; set; } = string.Empty;
    public string UnitTokenId { get; set; } = string.Empty;
    public string ComponentName { get; set; } = string.Empty;
    public string Topic { get; set; } = string.Empty;
    public string ParentId { get; set; } = string.Empty;
    public string OperatorId { get; set; } = string.Empty;
    public string DirectionId { get; set; } = string.Empty;
    public string ComponentVersion { get; set; } = string.Empty;
    public string ComponentJson { get; set; } = string.Empty;
    public DateTime DeviceTime { get; set; }
    public DateTimeOffset TimeStampTz { get; set; }
    public DateTime CreateDate { get; set; }
}
