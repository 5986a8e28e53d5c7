using Prireto.Integration.Fortigate.Domain;
using Prireto.Integration.MQTT.Domain;
using Prireto.Evnolia.Services.API.Domain;

namespace Prireto.Evnolia.Services.API.Services.AppCode.Extensions;

/// <summary>
/// Applies status readings onto a <see cref="ConnectedDeviceStatus"/> list item.
/// </summary>
internal static class ConnectedDeviceStatusExtensions
{
    /// <summary>
    /// Stamps the live FortiGate connection details onto the item.
    /// </summary>
    public static void UpdateFrom(this ConnectedDeviceStatus thisItem, VPNConnection activeConnection)
    {
        // A new VpnConnectionInfo replaces the old one on every call, so no value from an earlier
        // connection survives. The user comes from NormalizedUser and the address from the proxy
        // destination subnet.
        thisItem.VpnConnectionInfo = new VpnConnectionInfo
        {
            Name = activeConnection.Name,
            Comments = activeConnection.Comments,
            CreationTime = activeConnection.CreationTime,
            Username = activeConnection.NormalizedUser,
            IncomingBytes = activeConnection.Incoming_bytes,
            OutgoingBytes = activeConnection.Outgoing_bytes,
            ProxyStatus = activeConnection.ProxyStatus,
            ProxyExpire = activeConnection.ProxyExpire,
            Address = activeConnection.ProxyDestSubNet
        };
    }

    /// <summary>
    /// Stamps the MQTT heartbeat readings onto the item.
    /// </summary>
    public static void UpdateFrom(this ConnectedDeviceStatus thisItem, MTMqttHeartbeat heartbeat)
    {
        // Only these four heartbeat fields are overwritten; the VPN details on the item stay as
        // they were.
        thisItem.Uptime = heartbeat.Uptime;
        thisItem.WarningCount = heartbeat.WarningCount;
        thisItem.LastHeartbeat = heartbeat.LastUpdate;
        // The "mon" prefix check is case-sensitive, and a null UnitTokenId throws here.
        thisItem.IsMonitor = heartbeat.UnitTokenId.StartsWith("mon");
    }
}
