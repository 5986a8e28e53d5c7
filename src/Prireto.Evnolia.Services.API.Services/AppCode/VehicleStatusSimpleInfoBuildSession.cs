/*
 * Collects vehicles, MQTT heartbeats, asset types, router statuses, VPN connections, OpenWisp
 * devices, a system configuration table and a train-by-LRV map through the Add overloads, then
 * turns them into one simple status record per fleet id in GetResultAsync. Every Add call has to
 * come before GetResultAsync, which reads the collected state. For each vehicle, AddFromVehicle
 * copies vehicle and asset type data and resolves online status from an OnlineStatusSources bundle
 * of the live sources. It then builds monitor info and sets a GTFS status. The records come back
 * ordered by vehicle number.
 */
using Prireto.Common.Core.Configuration;
using Prireto.Integration.Fortigate.Domain;
using Prireto.Integration.MQTT.Domain;
using Prireto.Integration.MQTT.Interfaces;
using Prireto.Integration.OpenWisp.Services.Domain;
using Prireto.Integration.Router.Domain;
using Prireto.Evnolia.DataAccess.Interfaces;
using Prireto.Evnolia.Domain.Asset;
using Prireto.Evnolia.Domain.Settings;
using Prireto.Evnolia.Services.API.Domain.Asset;
using Prireto.Evnolia.Services.API.Interfaces;
using Prireto.Evnolia.Services.API.Interfaces.Vehicle;
using Prireto.Evnolia.Services.API.Services.AppCode.Extensions;
using Prireto.Evnolia.Services.API.Services.Extensions;
using Prireto.Evnolia.Services.API.Services.Utils;
using Microsoft.Extensions.Logging;

namespace Prireto.Evnolia.Services.API.Services.AppCode;

public class VehicleStatusSimpleInfoBuildSession : IVehicleStatusSimpleInfoBuildSession
{
    /// <summary>
    /// DemIP address provider
    /// </summary>
    private IDemIpAddressProvider _demIpAddressProvider;
    private IDisplayConfigurationServices _displayConfigurationServices;
    private IGtfsApiStore _gtfsApiStore;
    private MonitorOnlineCheckResolver _monitorOnlineCheckResolver;
    private readonly VehicleInfoSettings _vehicleInfoSettings;
    private readonly MqttClientSettings _mqttClientSettings;
    private readonly OperatorInfoSettings _operatorInfoSettings;
    private readonly ILogger<VehicleStatusSimpleInfoBuildSession> _logger;
    private readonly IList<Vehicle> _vehicles;
    private readonly IList<MTMqttHeartbeat> _mqttHeartbeats;
    private readonly IList<AssetType> _assetTypes;
    private readonly IList<RouterOnlineStatus> _routerOnlineStatuses;
    private readonly IList<VPNConnection> _vpnConnections;
    private readonly IList<OpenWispDevice> _openWispDevices;
    /// <summary>
    /// Set by the OpenWisp Add overload together with the last-checked time; both go into
    /// OnlineStatusSources, and this flag chooses between a warning and an information log.
    /// </summary>
    private bool _openWispIsStale;
    private DateTime? _openWispLastCheckedUtc;
    /// <summary>
    /// Starts as an empty case-insensitive map, but the dictionary Add overload replaces it
    /// outright, so lookups then follow the comparer of the dictionary passed in.
    /// </summary>
    private IDictionary<string, string> _trainByLrvDict;
    /// <summary>
    /// Starts empty and is replaced, not merged, by the table Add overload.
    /// </summary>
    private SystemConfigurationTable _configTable;
    
    /// <summary>
    /// Settings are read once here through each provider's Get, so a session keeps the values that
    /// were current when it was created.
    /// </summary>
    public VehicleStatusSimpleInfoBuildSession(IVehicleInfoSettingsProvider vehicleInfoSettingsProvider,
        IMqttClientSettingsProvider mqttClientSettingsProvider, IOperatorInfoSettingsProvider operatorInfoSettingsProvider,
        IDemIpAddressProvider demIpAddressProvider, IDisplayConfigurationServices displayConfigurationServices, IGtfsApiStore gtfsApiStore, MonitorOnlineCheckResolver monitorOnlineCheckResolver, ILoggerFactory loggerFactory)
    {
        _demIpAddressProvider = demIpAddressProvider;
        _displayConfigurationServices = displayConfigurationServices;
        _gtfsApiStore = gtfsApiStore;
        _monitorOnlineCheckResolver = monitorOnlineCheckResolver;
        _vehicleInfoSettings = vehicleInfoSettingsProvider.Get();
        _mqttClientSettings = mqttClientSettingsProvider.Get();
        _operatorInfoSettings = operatorInfoSettingsProvider.Get();
        _logger = loggerFactory.CreateLogger<VehicleStatusSimpleInfoBuildSession>();
        _vehicles = new List<Vehicle>();
        _mqttHeartbeats = new List<MTMqttHeartbeat>();
        _assetTypes = new List<AssetType>();
        _routerOnlineStatuses = new List<RouterOnlineStatus>();
        _vpnConnections = new List<VPNConnection>();
        _openWispDevices = new List<OpenWispDevice>();
        _trainByLrvDict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        _configTable = new SystemConfigurationTable();
    }
    
    /// <summary>
    /// The list overloads append, so calling one twice accumulates items, duplicates included;
    /// duplicate vehicles are dropped later by fleet id.
    /// </summary>
    public void Add(IList<Vehicle> items)
    {
        foreach (var item in items) _vehicles.Add(item);
    }

    public void Add(IList<MTMqttHeartbeat> items)
    {
        foreach (var item in items) _mqttHeartbeats.Add(item);
    }

    public void Add(IList<AssetType> items)
    {
        foreach (var item in items) _assetTypes.Add(item);
    }

    public void Add(IList<RouterOnlineStatus> items)
    {
        foreach (var item in items) _routerOnlineStatuses.Add(item);
    }

    public void Add(IList<VPNConnection> items)
    {
        foreach (var item in items) _vpnConnections.Add(item);
    }
    
    /// <summary>
    /// Devices accumulate across calls, but the stale flag and last-checked time are overwritten by
    /// the latest call, defaulting to not stale and null.
    /// </summary>
    public void Add(IList<OpenWispDevice> items, bool isStale = false, DateTime? lastCheckedUtc = null)
    {
        _openWispIsStale = isStale;
        _openWispLastCheckedUtc = lastCheckedUtc;
        foreach (var item in items) _openWispDevices.Add(item);
    }

    public void Add(SystemConfigurationTable table)
    {
        _configTable = table;
    }

    public void Add(IDictionary<string, string> items)
    {
        _trainByLrvDict = items;
    }

    /// <summary>
    /// Returns a list of vehicle status information.
    /// </summary>
    /// <returns>List of vehicle status information.</returns>
    public async Task<IList<VehicleStatusInformationSimple>> GetResultAsync()
    {
        // With no vehicles, an empty list is returned before the DEM IP provider or the
        // configuration is touched.
        if (_vehicles.Count == 0) return new List<VehicleStatusInformationSimple>();

        // With IPsec in use, no DEM IP lookup is made and monitor info is built against an empty
        // address map.
        var demIpAddressDict = _operatorInfoSettings.UseIpSec ? new Dictionary<string, string>() : await _demIpAddressProvider.GetIpAddressesAsync();
        // Router statuses only count toward online status when the router background service
        // setting is on.
        var isEnabled = ConfigurationHelper.GetBooleanValue("BackgroundServicesSettings", "RouterBackgroundServiceEnabled");
        // Bundles the sources once so every vehicle resolves against the same inputs; the monitor
        // online checks are built here a single time per result.
        var sources = new OnlineStatusSources(
            operatorKey: _operatorInfoSettings.Key,
            onlineIndicatorSecond: _mqttClientSettings.OnlineIndicatorSecond,
            r5Slot: _vehicleInfoSettings.R5Slot,
            onlineCheck: _operatorInfoSettings.OnlineCheck,
            mqttHeartbeats: _mqttHeartbeats,
            vpnConnections: _vpnConnections,
            openWispDevices: _openWispDevices,
            openWispIsStale: _openWispIsStale,
            openWispLastCheckedUtc: _openWispLastCheckedUtc,
            routerStatuses: _routerOnlineStatuses,
            useRouterStatus: isEnabled,
            monitorOnlineChecks: _monitorOnlineCheckResolver.Build());
        // Keyed by fleet id, with capacity sized for the case where no fleet ids repeat.
        var vehicleStatusTable = new Dictionary<string, VehicleStatusInformationSimple>(_vehicles.Count);
        foreach (var item in _vehicles) AddFromVehicle(vehicleStatusTable, sources, demIpAddressDict, item);
        
        // Runs after all vehicles are resolved, so the logged vehicle count is the number of
        // deduplicated records.
        LogOpenWispOutcome(vehicleStatusTable.Values);

        //Return ordered by vehicleNo
        var result =
            vehicleStatusTable.Values.OrderBy(x => x.VehicleNo)
                .ToList();

        return result;
    }

    /// <summary>
    /// Build the vehicle status table from a vehicle
    /// </summary>
    /// <param name="vehicleStatusTable"></param>
    /// <param name="sources"></param>
    /// <param name="demIpAddressDict"></param>
    /// <param name="item"></param>
    private void AddFromVehicle(IDictionary<string, VehicleStatusInformationSimple> vehicleStatusTable, OnlineStatusSources sources,
        IDictionary<string, string> demIpAddressDict, Vehicle item)
    {
        // The first vehicle with a given fleet id wins: two rows with fleet id A yield one record,
        // built from the first row.
        if (vehicleStatusTable.TryGetValue(item.FleetId, out _)) return;
        
        var vehicleStatusInfo = new VehicleStatusInformationSimple();
        vehicleStatusInfo.UpdateFrom(item);
        // Asset type details are resolved from the vehicle's asset type id against the collected
        // asset types and the configuration table.
        vehicleStatusInfo.UpdateFrom(item.AssetTypeId, _assetTypes, _configTable);
        vehicleStatusInfo.GtfsStatus = "UNKNOWN";
        
        // Monitors configured for the vehicle number feed the status resolution alongside the live
        // sources.
        var monitorByVehicleId = _displayConfigurationServices.GetMonitorsByVehicleId(item.VehicleNo);
        var status = sources.ResolveOnlineStatus(item.VehicleNo, monitorByVehicleId);
        vehicleStatusInfo.MonitorInfo = MonitorInfoGenerator.GenerateMonitorInfoList(status, demIpAddressDict);

        vehicleStatusInfo.IsActive = status.IsActive ;
        vehicleStatusInfo.IsOnlineR5 = status.IsOnlineR5;
        vehicleStatusInfo.IsOnlineR1 = status.IsOnlineR1;
        vehicleStatusInfo.LastOnline = status.LastOnline;
        // When router statuses exist at all but none covers this vehicle, the R1 description is
        // set to NA so a missing router reading is shown as such.
        if (sources.HasRouterStatuses && !status.HasRouterStatus) vehicleStatusInfo.IsOnlineR1Description = "NA";

        var gtfsLookupKey = item.VehicleNo;
        // The vehicle number is looked up with an LRV prefix, e.g. 12 as LRV12; a hit records the
        // train id in AdditionalInfos and makes it the GTFS lookup key.
        if (_trainByLrvDict.TryGetValue("LRV" + gtfsLookupKey, out var trainId))
        {
            vehicleStatusInfo.AdditionalInfos["trainId"] = trainId;
            gtfsLookupKey = trainId;
        }
        
        // ONLINE only when the active vehicle positions hold the lookup key, which is the train id
        // if one was mapped and the vehicle number otherwise.
        vehicleStatusInfo.GtfsStatus = _gtfsApiStore.ActiveVehiclePositions.ContainsKey(gtfsLookupKey)
            ? "ONLINE"
            : "OFFLINE";

        // Stored under the same fleet id checked at the start, which keeps later duplicates out.
        vehicleStatusTable.Add(item.FleetId, vehicleStatusInfo);
    }

    /// <summary>
    /// Logs how many vehicles were resolved against the OpenWisp devices and warns when
    /// the OpenWisp snapshot is stale.
    /// </summary>
    private void LogOpenWispOutcome(ICollection<VehicleStatusInformationSimple> vehicleStatuses)
    {
        // No OpenWisp devices means no log line at all.
        if (_openWispDevices.Count == 0) return;
        // A stale snapshot logs a warning with the device count; otherwise an information line
        // gives both the vehicle and device counts.
        if (_openWispIsStale)
            _logger.LogWarning("VehicleStatusSimpleInfoBuildSession.GetResultAsync - OpenWisp snapshot is stale, everything it knows reports offline [{deviceCount}] devices", _openWispDevices.Count);
        else
            _logger.LogInformation("VehicleStatusSimpleInfoBuildSession.GetResultAsync - [{vehicleCount}] vehicles resolved with [{deviceCount}] OpenWisp devices", vehicleStatuses.Count, _openWispDevices.Count);
    }
}
