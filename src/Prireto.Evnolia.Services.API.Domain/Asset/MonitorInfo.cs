/*
 * Monitor availability: IsOnline is text, while three booleans hold the MQTT, VPN and OpenWisp
 * results separately, matching the inputs of OnlineCheck.IsOnline.
 */
namespace Prireto.Evnolia.Services.API.Domain.Asset;

/// <summary>The availability of a monitor of a vehicle.</summary>
public class MonitorInfo
{
    public string ParentVehicleNo { get; set; } = string.Empty;
    public string? Name { get; set; }
    public string IsOnline { get; set; } = string.Empty;
    public string Address { get; set; } = string.Empty;
    public DateTime LastOnline { get; set; }
    public bool IsOnlineMqtt { get; set; }
    public bool IsOnlineVpn { get; set; }
    public bool IsOnlineOpenWisp { get; set; }
}
