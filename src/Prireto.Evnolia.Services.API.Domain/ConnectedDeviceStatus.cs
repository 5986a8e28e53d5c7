/*
 * Status of one device of a vehicle: its identity and monitor data together with uptime, a warning
 * count, the last heartbeat and an optional VPN connection record.
 */
namespace Prireto.Evnolia.Services.API.Domain;

/// <summary>A device of a vehicle with what its VPN connection and MQTT heartbeat tell.</summary>
public class ConnectedDeviceStatus
{
    public string Id { get; set; } = string.Empty;
    public string ProductName { get; set; } = string.Empty;
    public bool IsMonitor { get; set; }
    public string DeviceType { get; set; } = string.Empty;
    public int Position { get; set; }
    public string DeviceIdentifier { get; set; } = string.Empty;
    public string? Location { get; set; }
    public string DpmSerialNo { get; set; } = string.Empty;
    public string SerialNo { get; set; } = string.Empty;
    public string ScreenSize { get; set; } = string.Empty;
    public string Resolution { get; set; } = string.Empty;
    public long Uptime { get; set; }
    public int WarningCount { get; set; }
    public DateTime? LastHeartbeat { get; set; }
    /// <summary>
    /// Null when no VPN connection data is attached to the device.
    /// </summary>
    public VpnConnectionInfo? VpnConnectionInfo { get; set; }
}

public class VpnConnectionInfo
{
    public string Name { get; set; } = string.Empty;
    public string? Comments { get; set; }
    /// <summary>
    /// CreationTime and ProxyExpire are stored as long numbers, not as DateTime, so their unit
    /// depends on whoever fills them.
    /// </summary>
    public long CreationTime { get; set; }
    public string Username { get; set; } = string.Empty;
    /// <summary>
    /// The byte counters are long, so totals beyond the int range still fit.
    /// </summary>
    public long IncomingBytes { get; set; }
    public long OutgoingBytes { get; set; }
    public string ProxyStatus { get; set; } = string.Empty;
    public long ProxyExpire { get; set; }
    public string? Address { get; set; }
}
