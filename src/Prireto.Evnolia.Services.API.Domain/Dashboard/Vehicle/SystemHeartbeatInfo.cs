/*
 * Heartbeat data for the dashboard: a unit's uptime, warnings and last update with its subdevices,
 * plus a raw alert that carries a topic, a unit token, a message type and a JSON payload.
 */
namespace Prireto.Evnolia.Services.API.Domain.Dashboard.Vehicle;

/// <summary>The last heartbeat of a system unit (not a monitor) of a vehicle.</summary>
public class SystemHeartbeatInfo
{
    public string Name { get; set; } = string.Empty;
    public long Uptime { get; set; }
    public string[] Warnings { get; set; } = [];
    /// <summary>
    /// Not nullable, unlike the subdevice Timestamp, so an unset value reads as DateTime.MinValue
    /// rather than null.
    /// </summary>
    public DateTime LastUpdate { get; set; }
    public IList<SubdeviceHeartbeatInfo> Subdevices { get; set; } = [];
}

public class SubdeviceHeartbeatInfo
{
    public string Name { get; set; } = string.Empty;
    public long Uptime { get; set; }
    public string Status { get; set; } = string.Empty;
    public string StatusDescription { get; set; } = string.Empty;
    public string Hostname { get; set; } = string.Empty;
    public DateTime? Timestamp { get; set; }
    public string[] Warnings { get; set; } = [];
}

public class AlertInfo
{
    public string Topic { get; set; } = string.Empty;
    public string UnitTokenId { get; set; } = string.Empty;
    public string MessageType { get; set; } = string.Empty;
    /// <summary>
    /// Kept as raw JSON text; any parsing is left to the reader.
    /// </summary>
    public string PayloadJson { get; set; } = string.Empty;
    public DateTime LastUpdate { get; set; }
}
