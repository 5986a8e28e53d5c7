/*
 * Dashboard status of one monitor: its parent vehicle, an online flag for each source (MQTT, VPN,
 * OpenWisp), its position and signal, and lists of component versions and service states.
 */
namespace Prireto.Evnolia.Services.API.Domain.Dashboard.Vehicle;

public class MonitorStatusInfo
{
    public string ParentVehicleNo { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Address { get; set; } = string.Empty;
    /// <summary>
    /// A string, unlike the three bool flags that follow it; nothing here derives it from them.
    /// </summary>
    public string IsOnline { get; set; } = string.Empty;
    public bool IsOnlineMqtt { get; set; }
    public bool IsOnlineVpn { get; set; }
    public bool IsOnlineOpenWisp { get; set; }
    public DateTime? LastOnline { get; set; }
    public long Uptime { get; set; }
    public string[] Warnings { get; set; } = [];
    /// <summary>
    /// The signal strength and both coordinates are nullable and stay null when unset.
    /// </summary>
    public int? SignalStrength { get; set; }
    public double? DevicePositionLat { get; set; }
    public double? DevicePositionLong { get; set; }
    public string? VersionInformation { get; set; }
    /// <summary>
    /// Both lists start empty, so they are never null unless a caller assigns null.
    /// </summary>
    public IList<MonitorComponentInfo> Versions { get; set; } = [];
    public IList<MonitorServiceInfo> Services { get; set; } = [];
}

public class MonitorComponentInfo
{
    public string Name { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
}

public class MonitorServiceInfo
{
    public string Name { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
}
