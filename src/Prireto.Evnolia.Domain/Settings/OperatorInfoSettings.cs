/*
 * Describes one operator: its name and key, server and device access, which information sources it
 * has, time zone, NTP address and defaults.
 */
namespace Prireto.Evnolia.Domain.Settings;

public class OperatorInfoSettings
{
    public string Name { get; set; } = string.Empty;
    public string Key { get; set; } = string.Empty;
    public string ServerIpAddress { get; set; } = string.Empty;
    public string ServerPassword { get; set; } = string.Empty;
    public bool UseIpSec { get; set; }
    /// <summary>
    /// Starts as null!, so it must be configured before IsOnline or LastOnline is called on it.
    /// </summary>
    public OnlineCheck OnlineCheck { get; set; } = null!;
    public bool HeartbeatAddOnly { get; set; }
    public bool HasGtfsInfo { get; set; }
    public bool HasNdovInfo { get; set; }
    public bool HasLrvInfo { get; set; }
    public string NtpAddress { get; set; } = string.Empty;
    public string DefaultDevicePassword { get; set; } = string.Empty;
    public string TimeZoneInfo { get; set; } = string.Empty;
    public int DefaultAssetTypeId { get; set; }
    public string WifiSignalStrengthUrl { get; set; } = string.Empty;
}
