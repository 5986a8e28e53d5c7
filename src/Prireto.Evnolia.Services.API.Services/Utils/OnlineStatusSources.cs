/*
 * Gathers one operator's online-status inputs (MQTT heartbeats, VPN tunnels, router statuses and
 * OpenWisp devices) into per-vehicle lookup tables built once in the constructor. Each source is
 * optional; a null source leaves its table empty, and lookups for unknown vehicles return empty
 * shared lists or false. NowUtc is fixed at construction, so every freshness check against one
 * instance uses the same instant. The tables are filled only in the constructor, and the internal
 * getters only read them.
 */
using System.Collections.Generic;
using Prireto.Common.Core;
using Prireto.Integration.Fortigate.Domain;
using Prireto.Integration.MQTT.Domain;
using Prireto.Integration.MQTT.Enums;
using Prireto.Integration.MQTT.Messages;
using Prireto.Integration.MQTT.Messages.Messages;
using Prireto.Integration.OpenWisp.Services.Domain;
using Prireto.Integration.OpenWisp.Services.Utils;
using Prireto.Evnolia.Domain.Settings;
using Prireto.Integration.Router.Domain;

namespace Prireto.Evnolia.Services.API.Services.Utils;

public sealed class OnlineStatusSources
{
    private readonly MonitorOnlineChecks _monitorOnlineChecks;
    private readonly IDictionary<string, List<MTMqttHeartbeat>> _heartbeatsByVehicle = new Dictionary<string, List<MTMqttHeartbeat>>();
    /// <summary>
    /// Only this table ignores case in its keys; the heartbeat, router and OpenWisp tables compare
    /// vehicle numbers exactly, so "ab12" and "AB12" match here but nowhere else.
    /// </summary>
    private readonly IDictionary<string, List<(VPNConnection Tunnel, string MonitorIndex)>> _tunnelsByVehicle = new Dictionary<string, List<(VPNConnection Tunnel, string MonitorIndex)>>(System.StringComparer.OrdinalIgnoreCase);
    private readonly IDictionary<string, RouterOnlineStatus> _routerByVehicle = new Dictionary<string, RouterOnlineStatus>();
    private readonly IDictionary<string, bool> _openWispR5ByVehicle = new Dictionary<string, bool>();
    /// <summary>
    /// Keyed by vehicle number and a monitor name of the form "mon-&lt;index&gt;", as built by
    /// OpenWispStatusMapper.BuildMonitorName.
    /// </summary>
    private readonly IDictionary<(string VehicleNo, string MonitorName), bool> _openWispByMonitor = new Dictionary<(string VehicleNo, string MonitorName), bool>();
    private readonly IDictionary<string, List<string>> _openWispMonitorsByVehicle = new Dictionary<string, List<string>>();
    private readonly ISet<string> _openWispKnownVehicles = new HashSet<string>();

    public OnlineStatusSources(
        string operatorKey,
        int onlineIndicatorSecond,
        int r5Slot,
        OnlineCheck onlineCheck,
        IEnumerable<MTMqttHeartbeat>? mqttHeartbeats = null,
        IEnumerable<VPNConnection>? vpnConnections = null,
        IList<OpenWispDevice>? openWispDevices = null,
        bool openWispIsStale = false,
        DateTime? openWispLastCheckedUtc = null,
        IEnumerable<RouterOnlineStatus>? routerStatuses = null,
        bool useRouterStatus = true,
        DateTime? nowUtc = null,
        MonitorOnlineChecks? monitorOnlineChecks = null)
    {
        // Without per-monitor checks, MonitorOnlineChecks.None is used, so GetMonitorOnlineCheck
        // always has an instance to resolve against.
        _monitorOnlineChecks = monitorOnlineChecks ?? MonitorOnlineChecks.None;
        OnlineCheck = onlineCheck;
        OperatorKey = operatorKey;
        OnlineIndicatorSecond = onlineIndicatorSecond;
        R5Slot = r5Slot;
        OpenWispIsStale = openWispIsStale;
        OpenWispLastCheckedUtc = openWispLastCheckedUtc;
        UseRouterStatus = useRouterStatus;
        // Taking the clock once here keeps IsFresh consistent across calls; passing nowUtc pins
        // the instant.
        NowUtc = nowUtc ?? DateTime.UtcNow;

        IndexHeartbeats(mqttHeartbeats);
        IndexTunnels(vpnConnections);
        IndexRouters(routerStatuses);
        IndexOpenWisp(openWispDevices);
    }

    /// <summary>
    /// Shared empty arrays returned for vehicles with no entries; they are fixed-size, so adding to
    /// a returned list throws NotSupportedException.
    /// </summary>
    private static readonly IList<MTMqttHeartbeat> NoHeartbeats = System.Array.Empty<MTMqttHeartbeat>();

    private static readonly IList<(VPNConnection Tunnel, string MonitorIndex)> NoTunnels =
        System.Array.Empty<(VPNConnection Tunnel, string MonitorIndex)>();

    private static readonly IList<string> NoMonitors = System.Array.Empty<string>();

    public bool HasRouterStatuses => _routerByVehicle.Count > 0;

    public string OperatorKey { get; }

    public int OnlineIndicatorSecond { get; }

    public int R5Slot { get; }

    public bool OpenWispIsStale { get; }

    public DateTime? OpenWispLastCheckedUtc { get; }

    public bool UseRouterStatus { get; }

    public DateTime NowUtc { get; }

    public OnlineCheck OnlineCheck { get; }

    /// <summary>
    /// Fresh means at most OnlineIndicatorSecond seconds have passed: with 300 and a last update at
    /// T, NowUtc at T+300s is still fresh and T+301s is not. With zero, only updates at or after
    /// NowUtc count.
    /// </summary>
    internal bool IsFresh(DateTime lastUpdate) =>
        NowUtc <= lastUpdate.AddSeconds(OnlineIndicatorSecond);

    internal IList<MTMqttHeartbeat> GetHeartbeats(string vehicleNo) =>
        _heartbeatsByVehicle.TryGetValue(vehicleNo, out var list) ? list : NoHeartbeats;

    internal IList<(VPNConnection Tunnel, string MonitorIndex)> GetTunnels(string vehicleNo) =>
        _tunnelsByVehicle.TryGetValue(vehicleNo, out var list) ? list : NoTunnels;

    internal bool TryGetRouter(string vehicleNo, out RouterOnlineStatus router) =>
        _routerByVehicle.TryGetValue(vehicleNo, out router!);

    internal bool IsKnownToOpenWisp(string vehicleNo) =>
        _openWispKnownVehicles.Contains(vehicleNo);

    internal bool TryGetOpenWispR5(string vehicleNo, out bool isOnline) =>
        _openWispR5ByVehicle.TryGetValue(vehicleNo, out isOnline);

    internal bool TryGetOpenWispMonitor(string vehicleNo, string monitorName, out bool isOnline) =>
        _openWispByMonitor.TryGetValue((vehicleNo, monitorName), out isOnline);

    /// <summary>
    /// Hands the instance-wide OnlineCheck to MonitorOnlineChecks.Resolve together with the vehicle
    /// and monitor name.
    /// </summary>
    internal OnlineCheck GetMonitorOnlineCheck(string vehicleNo, string monitorName) =>
        _monitorOnlineChecks.Resolve(vehicleNo, monitorName, OnlineCheck);

    internal IList<string> GetOpenWispMonitorNames(string vehicleNo) =>
        _openWispMonitorsByVehicle.TryGetValue(vehicleNo, out var list) ? list : NoMonitors;

    private void IndexHeartbeats(IEnumerable<MTMqttHeartbeat>? heartbeats)
    {
        if (heartbeats is null)
        {
            return;
        }

        foreach (var heartbeat in heartbeats)
        {
            // Heartbeat vehicle ids are trimmed, so " 15 " and "15" share one list; every
            // heartbeat is kept, duplicates included.
            var key = heartbeat.VehicleId.Trim();
            if (!_heartbeatsByVehicle.TryGetValue(key, out var list))
            {
                list = new List<MTMqttHeartbeat>();
                _heartbeatsByVehicle.Add(key, list);
            }

            list.Add(heartbeat);
        }
    }

    private void IndexTunnels(IEnumerable<VPNConnection>? connections)
    {
        if (connections is null)
        {
            return;
        }

        foreach (var connection in connections)
        {
            var user = connection.NormalizedUser;
            if (string.IsNullOrWhiteSpace(user))
            {
                continue;
            }

            // A user such as "x-15-2" gives vehicle "15" and monitor index "2"; "x-15" gives
            // vehicle "15" with an empty monitor index. The first segment is not used, and users
            // without a non-blank second segment are dropped.
            var segments = user.Split('-');
            if (segments.Length < 2 || string.IsNullOrWhiteSpace(segments[1]))
            {
                continue;
            }

            var vehicleNo = segments[1].Trim();
            var monitorIndex = segments.Length > 2 ? segments[2].Trim() : string.Empty;

            if (!_tunnelsByVehicle.TryGetValue(vehicleNo, out var list))
            {
                list = new List<(VPNConnection Tunnel, string MonitorIndex)>();
                _tunnelsByVehicle.Add(vehicleNo, list);
            }

            list.Add((connection, monitorIndex));
        }
    }

    private void IndexRouters(IEnumerable<RouterOnlineStatus>? routerStatuses)
    {
        if (routerStatuses is null)
        {
            return;
        }

        foreach (var router in routerStatuses)
        {
            if (!string.IsNullOrWhiteSpace(router.BusId))
            {
                // TryAdd keeps the first status seen for a bus id and ignores later ones; the id
                // is used untrimmed.
                _routerByVehicle.TryAdd(router.BusId, router);
            }
        }
    }

    private void IndexOpenWisp(IList<OpenWispDevice>? devices)
    {
        // A null or empty device list leaves every OpenWisp table empty, so IsKnownToOpenWisp is
        // false for all vehicles.
        if (devices is null || devices.Count == 0)
        {
            return;
        }

        foreach (var vehicleNo in OpenWispStatusMapper.BuildKnownVehicleNos(devices))
        {
            _openWispKnownVehicles.Add(vehicleNo);
        }

        foreach (var kv in OpenWispStatusMapper.BuildR5OnlineByVehicleNo(devices))
        {
            _openWispR5ByVehicle[kv.Key] = kv.Value;
        }

        foreach (var kv in OpenWispStatusMapper.BuildOnlineByMonitor(devices))
        {
            _openWispByMonitor[kv.Key] = kv.Value;

            if (!_openWispMonitorsByVehicle.TryGetValue(kv.Key.VehicleNo, out var monitors))
            {
                monitors = new List<string>();
                _openWispMonitorsByVehicle.Add(kv.Key.VehicleNo, monitors);
            }

            // Keys come from a dictionary, so each monitor name is added at most once per vehicle.
            monitors.Add(kv.Key.MonitorName);
        }
    }
}
