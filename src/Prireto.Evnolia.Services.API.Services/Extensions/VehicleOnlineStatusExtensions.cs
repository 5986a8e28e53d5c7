/*
 * Works out a vehicle's online status from the MQTT heartbeats, VPN tunnels, OpenWisp data and
 * router status held by an OnlineStatusSources. ResolveOnlineStatus scans the heartbeats once,
 * collecting vehicle-level flags and the newest heartbeat per token. GetMonitorNames then lists
 * the monitors, and ResolveMonitor is called for each one with that per-token map and the tunnel
 * list. OpenWisp staleness is checked at every use, so stale OpenWisp data never counts as online.
 */
using Prireto.Integration.Fortigate.Domain;
using Prireto.Integration.MQTT.Domain;
using Prireto.Integration.Router.Domain;
using Prireto.Evnolia.Domain.Asset;
using Prireto.Evnolia.Domain.Settings;
using Prireto.Evnolia.Services.API.Services.Utils;

namespace Prireto.Evnolia.Services.API.Services.Extensions;

public static class VehicleOnlineStatusExtensions
{
    public static VehicleOnlineStatus ResolveOnlineStatus(
        this OnlineStatusSources sources,
        string vehicleNo,
        IDictionary<string, DisplayConfiguration> monitors = null)
    {
        // The trimmed number is used for every lookup below and is the VehicleNo stored in the
        // result.
        vehicleNo = vehicleNo.Trim();
        var heartbeats = sources.GetHeartbeats(vehicleNo);
        var tunnels = sources.GetTunnels(vehicleNo);
        // Keys compare case-insensitively, so ResolveMonitor's lowercased monitor names still find
        // heartbeats sent with mixed-case tokens.
        var latestByToken = new Dictionary<string, MTMqttHeartbeat>(StringComparer.OrdinalIgnoreCase);
        var isRelevant = false;
        var isOnlineMqttR5 = false;
        var isOnlineMqtt = false;
        DateTime? latestHeartbeat = null;
        var hasMqttHeartbeat = heartbeats.Count > 0;

        foreach (var heartbeat in heartbeats)
        {
            var isFresh = sources.IsFresh(heartbeat.LastUpdate);
            // A fresh heartbeat of any device type sets MQTT online. latestHeartbeat keeps the
            // newest timestamp across all heartbeats.
            isOnlineMqtt |= isFresh;
            if (latestHeartbeat == null || heartbeat.LastUpdate > latestHeartbeat.Value)
            {
                latestHeartbeat = heartbeat.LastUpdate;
            }

            MTMqttHeartbeat latest;
            if (!latestByToken.TryGetValue(heartbeat.UnitTokenId, out latest) || heartbeat.LastUpdate > latest.LastUpdate)
            {
                latestByToken[heartbeat.UnitTokenId] = heartbeat;
            }

            // A fresh heartbeat whose token starts with mon sets isOnlineMqttR5. A token starting
            // with vcg does so only when its third hyphen-separated part parses to sources.R5Slot,
            // for example vcg-x-2 with R5Slot 2. Other prefixes leave isRelevant false.
            var parts = heartbeat.UnitTokenId.Split('-');
            var deviceType = parts[0];
            if (deviceType.Equals("mon", StringComparison.InvariantCultureIgnoreCase))
            {
                isRelevant = true;
                isOnlineMqttR5 |= isFresh;
                continue;
            }

            if (!deviceType.Equals("vcg", StringComparison.InvariantCultureIgnoreCase))
            {
                continue;
            }

            isRelevant = true;
            int slot;
            if (isFresh && parts.Length >= 3 && int.TryParse(parts[2], out slot) && slot == sources.R5Slot)
            {
                isOnlineMqttR5 = true;
            }
        }

        // R1 VPN counts as up when any of the vehicle's tunnels reports ProxyStatus up, in any
        // casing.
        var isOnlineVpnR1 = tunnels.Any(x => IsUp(x.Tunnel.ProxyStatus));

        var status = new VehicleOnlineStatus
        {
            VehicleNo = vehicleNo,
            IsOnlineMqtt = isOnlineMqtt,
            HasMqttHeartbeat = hasMqttHeartbeat,
        };

        foreach (var name in sources.GetMonitorNames(vehicleNo, latestByToken.Keys, tunnels, monitors))
        {
            status.Monitors.Add(sources.ResolveMonitor(vehicleNo, name, latestByToken, tunnels, monitors));
        }

        bool isOnlineR5OpenWisp;
        // OpenWisp R5 status counts only when an entry exists and the OpenWisp data is not stale.
        // Otherwise it is forced to false.
        var hasR5OpenWispStatus = sources.TryGetOpenWispR5(vehicleNo, out isOnlineR5OpenWisp)
                                  && !sources.OpenWispIsStale;
        isOnlineR5OpenWisp = hasR5OpenWispStatus && isOnlineR5OpenWisp;

        status.IsOnlineR5 = sources.OnlineCheck.IsOnline(isOnlineMqttR5, isOnlineVpnR1, isOnlineR5OpenWisp);

        RouterOnlineStatus routerStatus;
        // HasRouterStatus is set whenever router data exists, but IsOnlineR1 is true only if
        // UseRouterStatus is also on.
        if (sources.TryGetRouter(vehicleNo, out routerStatus))
        {
            status.HasRouterStatus = true;
            status.IsOnlineR1 = sources.UseRouterStatus && routerStatus.IsOnline;
        }

        // Overall online state depends only on R5 and the monitors; IsOnlineR1 plays no part in
        // it.
        status.IsOnline = status.IsOnlineR5
                          || status.Monitors.Any(x => x.IsOnline);
        // Because && binds tighter than ||, the last term means known to OpenWisp and not stale. A
        // mon or vcg heartbeat or any tunnel makes the vehicle active even while it is offline.
        status.IsActive = status.IsOnline
                          || isRelevant
                          || tunnels.Count > 0
                          || sources.IsKnownToOpenWisp(vehicleNo) && !sources.OpenWispIsStale;

        DateTime? vehicleLastOnline =
            sources.OnlineCheck.LastOnline(isOnlineVpnR1, isOnlineR5OpenWisp, sources.NowUtc, null, latestHeartbeat,
                sources.OpenWispLastCheckedUtc);

        // Max over nullable DateTime skips nulls and returns null only when every candidate is
        // null.
        status.LastOnline = status.Monitors
            .Select(x => x.LastOnline)
            .Append(vehicleLastOnline)
            .Concat(monitors?.Values.Select(x => x.LastOnline) ?? Array.Empty<DateTime?>())
            .Max();

        return status;
    }

    private static DeviceOnlineStatus ResolveMonitor(
        this OnlineStatusSources sources,
        string vehicleNo,
        string name,
        IDictionary<string, MTMqttHeartbeat> latestByToken,
        IList<(VPNConnection Tunnel, string MonitorIndex)> tunnels,
        IDictionary<string, DisplayConfiguration> monitors)
    {
        // A monitor is marked known by a heartbeat, a matching tunnel or an OpenWisp entry. Stale
        // OpenWisp data still marks it known, but not online.
        var status = new DeviceOnlineStatus { Name = name };

        MTMqttHeartbeat heartbeat;
        if (latestByToken.TryGetValue(name, out heartbeat))
        {
            status.IsKnown = true;
            status.HasMqttHeartbeat = true;
            status.IsOnlineMqtt = sources.IsFresh(heartbeat.LastUpdate);
        }

        var monitorTunnels = tunnels.Where(x => x.BuildMonitorName() == name).ToList();
        if (monitorTunnels.Count > 0)
        {
            status.IsKnown = true;
            status.IsOnlineVpn = monitorTunnels.Any(x => IsUp(x.Tunnel.ProxyStatus));
            // The address comes from the first matching tunnel only.
            status.Address = monitorTunnels[0].Tunnel.ProxyDestSubNet;
        }

        bool isOnlineOpenWisp;
        if (sources.TryGetOpenWispMonitor(vehicleNo, name, out isOnlineOpenWisp))
        {
            status.IsKnown = true;
            status.IsOnlineOpenWisp = !sources.OpenWispIsStale && isOnlineOpenWisp;
        }

        // Each monitor gets its own online check. The configured LastOnline from the monitors map,
        // if present, goes into LastOnline together with the newest heartbeat time.
        var onlineCheck = sources.GetMonitorOnlineCheck(vehicleNo, name);
        DisplayConfiguration monitor = null;
        monitors?.TryGetValue(name, out monitor);
        var configLastOnline = monitor == null ? null : monitor.LastOnline;

        status.IsOnline = onlineCheck.IsOnline(status.IsOnlineMqtt, status.IsOnlineVpn, status.IsOnlineOpenWisp);
        status.LastOnline = onlineCheck.LastOnline(
            status.IsOnlineVpn,
            status.IsOnlineOpenWisp,
            sources.NowUtc,
            configLastOnline,
            heartbeat?.LastUpdate,
            sources.OpenWispLastCheckedUtc);

        return status;
    }

    private static IEnumerable<string> GetMonitorNames(
        this OnlineStatusSources sources,
        string vehicleNo,
        IEnumerable<string> heartbeatTokens,
        IList<(VPNConnection Tunnel, string MonitorIndex)> tunnels,
        IDictionary<string, DisplayConfiguration> monitors)
    {
        // A non-empty monitors map decides the names outright. Heartbeat tokens, tunnels and
        // OpenWisp are consulted only when the map is null or empty.
        if (monitors != null && monitors.Any())
        {
            return monitors.Keys;
        }

        return heartbeatTokens
            .Where(x => x.StartsWith("mon-", StringComparison.InvariantCultureIgnoreCase))
            .Select(x => x.ToLowerInvariant())
            .Concat(tunnels.Where(x => x.MonitorIndex.Length > 0).Select(x => x.BuildMonitorName()))
            .Concat(sources.GetOpenWispMonitorNames(vehicleNo))
            .Distinct()
            .OrderBy(x =>
            {
                int index;
                return int.TryParse(x.Substring(4, x.Length - 4), out index) ? index : int.MaxValue;
            })
            .ThenBy(x => x);
    }

    private static string BuildMonitorName(this (VPNConnection Tunnel, string MonitorIndex) tunnel)
    {
        // A tunnel without a monitor index yields an empty name, which GetMonitorNames filters
        // out.
        return tunnel.MonitorIndex.Length == 0 ? string.Empty : OpenWispStatusMapper.BuildMonitorName(tunnel.MonitorIndex);
    }

    private static bool IsUp(string proxyStatus)
    {
        return proxyStatus.Equals("up", StringComparison.InvariantCultureIgnoreCase);
    }
}
