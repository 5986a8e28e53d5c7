/*
 * Assembles vehicle status views for one operator by starting several independent loads at once
 * and awaiting them together with Task.WhenAll, then merging the results. The sources are vehicle
 * records, MQTT heartbeats, alerts, service and version rows, VPN connections, router and OpenWisp
 * reachability, GTFS and NDOV positions. The legacy and simple paths hand each piece to a session
 * from an injected factory, which produces the final objects. The combined path joins the data
 * itself, keyed by vehicle number, and derives online state through OnlineStatusSources. Its
 * result is cached per operator and then filtered, and the Excel export builds its sheet from that
 * filtered result.
 */
using ClosedXML.Excel;
using Prireto.Common.Core;
using Prireto.Common.Core.Configuration;
using Prireto.Common.DataAccess;
using Prireto.Common.Network.Enumerations;
using Prireto.Common.Network.Utils;
using Prireto.Integration.Fortigate.Interfaces;
using Prireto.Integration.GTFS.DataAccess.Interfaces;
using Prireto.Integration.MQTT.DataAccess.Interfaces;
using Prireto.Integration.Router.Domain;
using Prireto.Integration.Router.Interfaces;
using Prireto.Integration.OpenWisp.Services.API.Interfaces;
using Prireto.Integration.OpenWisp.Services;
using Prireto.Integration.OpenWisp.Services.API.Domain;
using Prireto.Integration.OpenWisp.Services.Domain;
using Prireto.Evnolia.Domain.Asset;
using Prireto.Evnolia.Domain.Settings;
using Prireto.Evnolia.Services.API;
using Prireto.Evnolia.Services.API.Domain;
using Prireto.Evnolia.Services.API.Domain.Asset;
using Prireto.Evnolia.Services.API.Domain.Dashboard.Vehicle;
using Prireto.Evnolia.Services.API.Interfaces;
using Prireto.Evnolia.Services.API.Interfaces.Vehicle;
using Prireto.Evnolia.Services.API.Services.Extensions;
using Prireto.Evnolia.Services.API.Services.Utils;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Concurrent;
using MsLogger = Microsoft.Extensions.Logging.ILogger;
using System;

namespace Prireto.Evnolia.Services.API.Services
{
    /// <summary>
    /// Service for managing the status of vehicles.
    /// </summary>
    public class VehicleStatusServices : IVehicleStatusServices
    {
        private readonly IOdooVehicleServices _odooVehicleServices;
        private readonly IMqttDataAccessServices _mqttDataAccessServices;
        private readonly IGtfsDataReadServices _gtfsDataReadServices;
        private readonly IGtfsApiStore _gtfsApiStore;
        private readonly IFortigateServices _fortigateServices;
        private readonly IAssetTypeServices _assetTypeServices;
        private readonly ISystemConfigurationServices _systemConfigurationServices;
        private readonly IVehicleStatusInfoFactory _vehicleStatusInfoFactory;
        private readonly IVehicleStatusSimpleInfoFactory _vehicleStatusSimpleInfoFactory;
        private readonly ILRVManagerServices _lrvManagerServices;
        private readonly IRouterServices _routerServices;
        private readonly IVehicleServices _vehicleServices;
        private readonly IDisplayConfigurationServices _displayConfigurationServices;
        /// <summary>
        /// Resolver whose Build result goes into every OnlineStatusSources, so the combined and
        /// reachability paths judge monitor online state by the same rules.
        /// </summary>
        private readonly MonitorOnlineCheckResolver _monitorOnlineCheckResolver;
        /// <summary>
        /// Null when no NDOV service is injected; the combined path then uses an empty position
        /// list even if the operator settings enable NDOV.
        /// </summary>
        private readonly INdovApiServices? _ndovApiServices;
        private readonly IOpenWispApiServices _openWispApiServices;

        /// <summary>
        /// Holds the combined status under a key of the form combined-status:{operatorKey}. When no
        /// cache is injected, each service instance creates its own, and cached data is then not
        /// shared between instances.
        /// </summary>
        private readonly DataCache _dataCache;
        /// <summary>
        /// The settings objects are fetched once in the constructor. Flags read from them, such as
        /// UseIpSec, HasLrvInfo, HasGtfsInfo and HasNdovInfo, decide which sources each call
        /// consults.
        /// </summary>
        private readonly OperatorInfoSettings _operatorInfoSettings;
        private readonly VehicleInfoSettings _vehicleInfoSettings;
        private readonly Integration.MQTT.Domain.MqttClientSettings _mqttClientSettings;
        /// <summary>
        /// Created once from the factory and used only to fetch the signal strength map.
        /// </summary>
        private readonly HttpClient _httpClient;
        private readonly ILogger<VehicleStatusServices> _logger;

        /// <summary>
        /// The last three dependencies are optional: the NDOV and OpenWisp services may be null,
        /// and the cache defaults to a new instance.
        /// </summary>
        public VehicleStatusServices(
            IOdooVehicleServices odooVehicleServices,
            IMqttDataAccessServices mqttDataAccessServices,
            IGtfsDataReadServices gtfsDataReadServices,
            IGtfsApiStore gtfsApiStore,
            IFortigateServices fortigateServices,
            IAssetTypeServices assetTypeServices,
            ISystemConfigurationServices systemConfigurationServices,
            IVehicleStatusInfoFactory vehicleStatusInfoFactory,
            IVehicleStatusSimpleInfoFactory vehicleStatusSimpleInfoFactory,
            IOperatorInfoSettingsProvider operatorInfoSettingsProvider,
            ILRVManagerServices lrvManagerServices,
            ILoggerFactory loggerFactory,
            IRouterServices routerServices,
            IVehicleServices vehicleServices,
            IDisplayConfigurationServices displayConfigurationServices,
            Integration.MQTT.Interfaces.IMqttClientSettingsProvider mqttClientSettingsProvider,
            IVehicleInfoSettingsProvider vehicleInfoSettingsProvider,
            IHttpClientFactory httpClientFactory,
            MonitorOnlineCheckResolver monitorOnlineCheckResolver,
            INdovApiServices? ndovApiServices = null,
            DataCache? dataCache = null,
            IOpenWispApiServices? openWispApiServices = null)
        {
            this._odooVehicleServices = odooVehicleServices;
            this._mqttDataAccessServices = mqttDataAccessServices;
            this._gtfsDataReadServices = gtfsDataReadServices;
            this._gtfsApiStore = gtfsApiStore;
            this._fortigateServices = fortigateServices;
            this._assetTypeServices = assetTypeServices;
            this._systemConfigurationServices = systemConfigurationServices;
            this._vehicleStatusInfoFactory = vehicleStatusInfoFactory;
            this._vehicleStatusSimpleInfoFactory = vehicleStatusSimpleInfoFactory;
            this._lrvManagerServices = lrvManagerServices;
            this._routerServices = routerServices;
            this._vehicleServices = vehicleServices;
            this._displayConfigurationServices = displayConfigurationServices;
            this._monitorOnlineCheckResolver = monitorOnlineCheckResolver;
            this._ndovApiServices = ndovApiServices;
            this._openWispApiServices = openWispApiServices!;
            
            this._dataCache = dataCache ?? new DataCache();
            this._operatorInfoSettings = operatorInfoSettingsProvider.Get();
            this._vehicleInfoSettings = vehicleInfoSettingsProvider.Get();
            this._mqttClientSettings = mqttClientSettingsProvider.Get();
            this._httpClient = httpClientFactory.CreateClient();
            this._logger = loggerFactory.CreateLogger<VehicleStatusServices>();
        }

        /// <inheritdoc />
        public async Task<IList<VehicleStatusInformation?>> LoadByOperatorAsync(string operatorKey)
        {
            // All four loads start before any is awaited, so they run concurrently instead of one
            // after another.
            Task<IList<Integration.Odoo.API.Domain.Vehicle.Vehicle>> vehiclesTask = this._odooVehicleServices.LoadByOperatorAsync(operatorKey);
            Task<IList<Integration.GTFS.Domain.API.Route>> routesTask = this._gtfsDataReadServices.LoadRoutesAsync();
            Task<IList<Integration.MQTT.Domain.MTMqttHeartbeat>> mqttHeartbeatMessagesTask = this._mqttDataAccessServices.LoadLatestHeartbeatsByOperatorAsync(operatorKey);
            Task<OpenWispDeviceListResult> openWispDevicesTask = OpenWispSnapshotLoader.LoadAsync(this._openWispApiServices, _logger);

            // Task.WhenAll rethrows a fault from any task, so one failing source aborts the whole
            // call. The awaits below only unwrap tasks that have already completed.
            await Task.WhenAll(vehiclesTask, routesTask, mqttHeartbeatMessagesTask, openWispDevicesTask);

            IList<Integration.Odoo.API.Domain.Vehicle.Vehicle> vehicles = await vehiclesTask;
            IList<Integration.MQTT.Domain.MTMqttHeartbeat> mqttHeartbeatMessages = await mqttHeartbeatMessagesTask;
            OpenWispDeviceListResult openWispDevices = await openWispDevicesTask;

            // The session collects each data set through its Add overloads and merges them when
            // GetResult is called.
            var session = this._vehicleStatusInfoFactory.CreateSession();

            // VPN connections are loaded only for operators that use IPsec. The load runs after
            // the parallel batch, so its latency adds to the total.
            if (this._operatorInfoSettings.UseIpSec == true)
            {
                var fortigateConnections = await DoLoadFortigateConnectionsAsync();
                session.Add(fortigateConnections);
            }

            session.Add(vehicles);
            session.Add(mqttHeartbeatMessages);
            // OpenWisp devices are passed together with the snapshot's IsStale flag and last check
            // time, not as a bare device list.
            session.Add(openWispDevices.Devices, openWispDevices.IsStale, openWispDevices.LastCheckedUtc);

            return session.GetResult();
        }

        /// <inheritdoc />
        public async Task<VehicleStatusInformation?> LoadByVehicleNameAsync(string operatorKey, string vehicleName)
        {
            // These loads run in sequence. The vehicle lookup comes first because a missing
            // vehicle ends the call with null before MQTT, OpenWisp or Fortigate are contacted.
            var vehicle = await this._odooVehicleServices.LoadByVehicleNameAsync(operatorKey, vehicleName);
            if (vehicle == null)
            {
                return null;
            }

            // Heartbeats are fetched only for this vehicle's VehicleNo, unlike the operator-wide
            // load in LoadByOperatorAsync.
            var mqttHeartbeatMessages = await this._mqttDataAccessServices.LoadLatestHeartbeatsByVehicleAsync(operatorKey, vehicle.VehicleNo);
            var openWispDevices = await OpenWispSnapshotLoader.LoadAsync(this._openWispApiServices, _logger);
            var session = this._vehicleStatusInfoFactory.CreateSession();

            if (this._operatorInfoSettings.UseIpSec == true)
            {
                var fortigateConnections = await DoLoadFortigateConnectionsAsync();
                session.Add(fortigateConnections);
            }

            // The single vehicle is wrapped in a list so it can use the same Add overload as the
            // operator-wide path. FirstOrDefault returns null when the session produces no entry.
            session.Add(new List<Integration.Odoo.API.Domain.Vehicle.Vehicle> { vehicle });
            session.Add(mqttHeartbeatMessages);
            session.Add(openWispDevices.Devices, openWispDevices.IsStale, openWispDevices.LastCheckedUtc);

            return session.GetResult().FirstOrDefault();
        }

        /// <inheritdoc />
        public async Task<Response<IList<VehicleStatusInformationSimple>>> LoadSimpleByOperatorAsync(string operatorKey)
        {
            // The stopwatch covers the whole call, including the Fortigate and LRV loads that run
            // after the parallel batch.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            _logger.LogInformation("LoadSimpleByOperatorAsync started");

            // Six loads start together and are awaited as one batch below.
            Task<Response<IList<Domain.Asset.Vehicle>>> vehiclesTask = this._vehicleServices.LoadVehiclesAsync();
            Task<Response<IList<AssetType>>> assetsTask = this._assetTypeServices.LoadAssetTypesAsync();
            Task<Response<SystemConfigurationTable>> configurationTableTask = this._systemConfigurationServices.LoadSystemConfigurationsTableAsync();
            Task<Response<IEnumerable<RouterOnlineStatus>>> routersStatusTask = this._routerServices.GetR1OnlineStatusAsync();
            Task<IList<Integration.MQTT.Domain.MTMqttHeartbeat>> mqttHeartbeatMessagesTask = this._mqttDataAccessServices.LoadLatestHeartbeatsByOperatorAsync(operatorKey);
            Task<OpenWispDeviceListResult> openWispDevicesTask = OpenWispSnapshotLoader.LoadAsync(this._openWispApiServices, _logger);

            await Task.WhenAll(vehiclesTask, assetsTask, configurationTableTask, routersStatusTask, mqttHeartbeatMessagesTask, openWispDevicesTask);

            Response<IList<Domain.Asset.Vehicle>> vehiclesResponse = await vehiclesTask;
            Response<IList<AssetType>> assetsResponse = await assetsTask;
            Response<SystemConfigurationTable> configurationResponse = await configurationTableTask;
            Response<IEnumerable<RouterOnlineStatus>> routersStatus = await routersStatusTask;
            IList<Integration.MQTT.Domain.MTMqttHeartbeat> mqttHeartbeatMessages = await mqttHeartbeatMessagesTask;
            OpenWispDeviceListResult openWispDevices = await openWispDevicesTask;

            var session = this._vehicleStatusSimpleInfoFactory.CreateSession();

            // Heartbeats and OpenWisp devices are always added. Each Response-wrapped source is
            // added only when it succeeded, so a failed source leaves its part out of the session
            // instead of failing the call.
            session.Add(mqttHeartbeatMessages);

            if (vehiclesResponse.IsSuccess)
            {
                session.Add(vehiclesResponse.Value);
            }

            if (assetsResponse.IsSuccess)
            {
                session.Add(assetsResponse.Value);
            }

            if (configurationResponse.IsSuccess)
            {
                session.Add(configurationResponse.Value);
            }

            if (routersStatus.IsSuccess == true)
            {
                // ToList materialises the router sequence before it is handed to the session.
                session.Add(routersStatus.Value.ToList());
            }

            if (this._operatorInfoSettings.UseIpSec == true)
            {
                var fortigateConnections = await DoLoadFortigateConnectionsAsync();
                session.Add(fortigateConnections);
            }

            // The LRV-to-train mapping call gets a token that cancels after three seconds. An
            // unsuccessful result is simply not added.
            if (this._operatorInfoSettings.HasLrvInfo == true)
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                var mappedToLrv = await _lrvManagerServices.GetTrainMappedToLrvAsync(cts.Token);
                if (mappedToLrv.IsSuccess)
                {
                    session.Add(mappedToLrv.Value);
                }
            }

            session.Add(openWispDevices.Devices, openWispDevices.IsStale, openWispDevices.LastCheckedUtc);

            var data = await session.GetResultAsync();

            sw.Stop();
            _logger.LogInformation("Vehicle Status Simple retrieved for [{count}] vehicles elapsed in [{elapsed}] ms", data.Count, sw.ElapsedMilliseconds);

            // An empty result is reported as an error response with the text No data found, never
            // as an empty success.
            return data.Count > 0 ? Response<IList<VehicleStatusInformationSimple>>.Success(data) : Response<IList<VehicleStatusInformationSimple>>.Error("No data found");
        }

        /// <inheritdoc />
        public async Task<Response<VehicleStatusInformationSimple>> LoadSimpleByIdAsync(string operatorKey, string id)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            _logger.LogInformation("LoadSimpleByIdAsync started");

            // This is the same batch as the operator-wide simple load, except that one vehicle is
            // fetched by id. Heartbeats are still loaded for the whole operator, and the session
            // receives all of them.
            Task<Response<Domain.Asset.Vehicle>> vehicleTask = this._vehicleServices.LoadVehicleByIdAsync(id);
            Task<Response<IList<AssetType>>> assetsTask = this._assetTypeServices.LoadAssetTypesAsync();
            Task<Response<SystemConfigurationTable>> configTask = this._systemConfigurationServices.LoadSystemConfigurationsTableAsync();
            Task<Response<IEnumerable<RouterOnlineStatus>>> routerTask = this._routerServices.GetR1OnlineStatusAsync();
            Task<IList<Integration.MQTT.Domain.MTMqttHeartbeat>> mqttTask = this._mqttDataAccessServices.LoadLatestHeartbeatsByOperatorAsync(operatorKey);
            Task<OpenWispDeviceListResult> openWispTask = OpenWispSnapshotLoader.LoadAsync(this._openWispApiServices, _logger);

            await Task.WhenAll(vehicleTask, assetsTask, configTask, routerTask, mqttTask, openWispTask);

            Response<Domain.Asset.Vehicle> vehicle = await vehicleTask;
            Response<IList<AssetType>> assets = await assetsTask;
            Response<SystemConfigurationTable> config = await configTask;
            Response<IEnumerable<RouterOnlineStatus>> router = await routerTask;
            IList<Integration.MQTT.Domain.MTMqttHeartbeat> mqtt = await mqttTask;
            OpenWispDeviceListResult openWisp = await openWispTask;

            var session = this._vehicleStatusSimpleInfoFactory.CreateSession();

            // When the vehicle lookup fails, the session still receives the other sources, so
            // whether any entry comes back depends on GetResultAsync.
            if (vehicle.IsSuccess == true)
            {
                session.Add(new List<Domain.Asset.Vehicle> { vehicle.Value });
            }

            session.Add(mqtt);

            if (assets.IsSuccess == true)
            {
                session.Add(assets.Value);
            }

            if (config.IsSuccess == true)
            {
                session.Add(config.Value);
            }

            if (router.IsSuccess == true)
            {
                session.Add(router.Value.ToList());
            }

            if (this._operatorInfoSettings.UseIpSec == true)
            {
                var fortigateConnections = await DoLoadFortigateConnectionsAsync();
                session.Add(fortigateConnections);
            }

            if (this._operatorInfoSettings.HasLrvInfo == true)
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                var mappedToLrv = await _lrvManagerServices.GetTrainMappedToLrvAsync(cts.Token);
                if (mappedToLrv.IsSuccess)
                {
                    session.Add(mappedToLrv.Value);
                }
            }

            session.Add(openWisp.Devices, openWisp.IsStale, openWisp.LastCheckedUtc);

            var data = await session.GetResultAsync();

            // Only the first entry of the session result is used.
            var result = data.FirstOrDefault();

            if (result != null)
            {
                // Adds the vehicle record's R5 address under the key R5IPAddress, as an empty
                // string when the vehicle has none.
                if (vehicle?.Value is not null)
                    result.AdditionalInfos.Add("R5IPAddress", vehicle.Value.R5IPAddress?.ToString() ?? "");
            }

            sw.Stop();
            _logger.LogInformation("Vehicle Status Simple Detail elapsed in [{elapsed}] ms", sw.ElapsedMilliseconds);

            // The null-coalescing fallback matters only if the first entry of a non-empty result
            // is null. An empty result still yields No data found.
            return data.Count > 0 ? Response<VehicleStatusInformationSimple>.Success(result ?? new VehicleStatusInformationSimple()) : Response<VehicleStatusInformationSimple>.Error("No data found");
        }

        public async Task<Response<IList<VehicleStatusCombinedResponse>>> LoadCombinedByOperatorAsync(string operatorKey, VehicleStatusFilter? filter = null)
        {
            // The cache key depends only on the operator, so every filter shares one cached list,
            // and ApplyFilter runs on it after the lookup. The call passes a fresh window of 15
            // seconds and a stale window of 60 seconds.
            var cacheKey = $"combined-status:{operatorKey}";
            var freshTtl = TimeSpan.FromSeconds(15);
            var staleTtl = TimeSpan.FromSeconds(60);

            // The lambda holds the whole build. Its timing and logging happen only on the runs
            // where the cache invokes it.
            var result = await _dataCache.GetOrCreateWithStaleAsync(cacheKey, freshTtl, staleTtl, async () =>
            {
                var sw = System.Diagnostics.Stopwatch.StartNew();
                _logger.LogInformation("LoadCombinedByOperatorAsync started");

                Task<Response<IList<Domain.Asset.Vehicle>>> vehiclesTask = _vehicleServices.LoadVehiclesAsync();
                Task<IList<Integration.MQTT.Domain.MTMqttHeartbeat>> heartbeatsTask = _mqttDataAccessServices.LoadLatestHeartbeatsByOperatorAsync(operatorKey);
                Task<IList<Integration.MQTT.Domain.MTMqttAlert>> alertsTask = _mqttDataAccessServices.LoadLatestAlertsByOperatorAsync(operatorKey);
                // Disabled optional sources become already-completed empty results, so the batch
                // below has the same shape either way. VPN needs UseIpSec, signal strength needs a
                // non-blank URL, and NDOV needs both the HasNdovInfo flag and an injected service.
                Task<IList<Integration.Fortigate.Domain.VPNConnection>> vpnTask = _operatorInfoSettings.UseIpSec ? DoLoadFortigateConnectionsAsync() : Task.FromResult<IList<Integration.Fortigate.Domain.VPNConnection>>(new List<Integration.Fortigate.Domain.VPNConnection>());
                Task<IList<Integration.MQTT.Domain.MTMqttDeviceServiceStatus>> serviceStatusTask = _mqttDataAccessServices.LoadDeviceServiceStatusByOperatorAsync(operatorKey);
                Task<IList<Integration.MQTT.Domain.MTMqttDeviceVersion>> deviceVersionTask = _mqttDataAccessServices.LoadDeviceVersionByOperatorAsync(operatorKey);
                Task<Dictionary<string, int>> signalStrengthTask = !string.IsNullOrWhiteSpace(_operatorInfoSettings.WifiSignalStrengthUrl) ? LoadSignalStrengthAsync() : Task.FromResult(new Dictionary<string, int>());
                Task<IList<Integration.NDOV.Domain.API.VehiclePosition>> ndovPositionsTask = _operatorInfoSettings.HasNdovInfo && _ndovApiServices is not null ? _ndovApiServices.LoadVehiclePositionsAsync() : Task.FromResult<IList<Integration.NDOV.Domain.API.VehiclePosition>>(new List<Integration.NDOV.Domain.API.VehiclePosition>());
                Task<Response<IList<AssetType>>> assetsTask = _assetTypeServices.LoadAssetTypesAsync();
                // Router status goes through LoadRouterStatusAsync, which returns an empty success
                // when the router background service is disabled.
                Task<Response<IEnumerable<RouterOnlineStatus>>> routerStatusTask = LoadRouterStatusAsync();
                Task<OpenWispDeviceListResult> openWispDevicesTask = OpenWispSnapshotLoader.LoadAsync(this._openWispApiServices, _logger);

                await Task.WhenAll(vehiclesTask, heartbeatsTask, alertsTask, vpnTask, serviceStatusTask, deviceVersionTask, signalStrengthTask, ndovPositionsTask, assetsTask, routerStatusTask, openWispDevicesTask);

                Response<IList<Domain.Asset.Vehicle>> vehicles = await vehiclesTask;
                IList<Integration.MQTT.Domain.MTMqttHeartbeat> heartbeats = await heartbeatsTask;
                IList<Integration.MQTT.Domain.MTMqttAlert> alerts = await alertsTask;
                IList<Integration.Fortigate.Domain.VPNConnection> vpnConnections = await vpnTask;
                IList<Integration.MQTT.Domain.MTMqttDeviceServiceStatus> serviceStatuses = await serviceStatusTask;
                IList<Integration.MQTT.Domain.MTMqttDeviceVersion> deviceVersions = await deviceVersionTask;
                Dictionary<string, int> signalStrengthMap = await signalStrengthTask;
                IList<Integration.NDOV.Domain.API.VehiclePosition> ndovPositions = await ndovPositionsTask;
                Response<IList<AssetType>> assetsResponse = await assetsTask;
                Response<IEnumerable<RouterOnlineStatus>> routerStatusResponse = await routerStatusTask;
                OpenWispDeviceListResult openWispDevices = await openWispDevicesTask;

                // Display configurations are mapped by VehicleId. ToDictionary throws if two
                // groups share a VehicleId, and the same holds below for asset types that share an
                // Id.
                var displayGrouped = _displayConfigurationServices.GetAllGrouped();
                var displayByVehicle = displayGrouped.ToDictionary(g => g.VehicleId, g => g.Data);

                // A failed asset type load leaves this map empty, so every vehicle gets a blank
                // AssetType and an empty concession below.
                var assetTypeById = assetsResponse.IsSuccess
                    ? assetsResponse.Value.ToDictionary(a => a.Id)
                    : new Dictionary<int, AssetType>();

                var routerStatuses = routerStatusResponse.IsSuccess ? routerStatusResponse.Value.ToList() : new List<RouterOnlineStatus>();

                // This check runs only after all loads have finished. The empty list is what gets
                // cached, and the caller then turns it into No data found.
                if (!vehicles.IsSuccess || vehicles.Value.Count == 0)
                {
                    return new List<VehicleStatusCombinedResponse>();
                }

                // Grouping keys are trimmed, so ' 101 ' and '101' land in one group, but the
                // lookups below use VehicleNo as stored. Each heartbeat, service status and
                // version row needs a non-null VehicleId for Trim to work.
                var heartbeatByVehicle = heartbeats
                    .GroupBy(h => h.VehicleId.Trim())
                    .ToDictionary(g => g.Key, g => g.ToList());

                var serviceStatusByVehicle = serviceStatuses
                    .GroupBy(s => s.VehicleId.Trim())
                    .ToDictionary(g => g.Key, g => g.ToList());

                var deviceVersionByVehicle = deviceVersions
                    .GroupBy(v => v.VehicleId.Trim())
                    .ToDictionary(g => g.Key, g => g.ToList());

                // Alerts with a blank VehicleId are dropped first. Each group is typed as IList to
                // match the parameter of BuildAlertInfos.
                var alertsByVehicle = alerts
                    .Where(a => !string.IsNullOrWhiteSpace(a.VehicleId))
                    .GroupBy(a => a.VehicleId.Trim())
                    .ToDictionary(g => g.Key, g => (IList<Integration.MQTT.Domain.MTMqttAlert>)g.ToList());

                // gtfsStatus maps a GTFS vehicle label to whether it is active. When labels
                // repeat, the last position read wins for both status and coordinates.
                var gtfsStatus = new Dictionary<string, bool>();
                var positionLookup = new Dictionary<string, (double Latitude, double Longitude)>();
                if (_operatorInfoSettings.HasGtfsInfo)
                {
                    var positions = _gtfsApiStore.VehiclePositions;
                    foreach (var pos in positions)
                    {
                        gtfsStatus[pos.VehicleLabel] = pos.IsActive;
                        positionLookup[pos.VehicleLabel] = (pos.Location.Latitude, pos.Location.Longitude);
                    }
                }

                // NDOV positions only fill labels that GTFS did not supply, so a GTFS position
                // always takes precedence over an NDOV one for the same label.
                if (_operatorInfoSettings.HasNdovInfo)
                {
                    foreach (var pos in ndovPositions)
                    {
                        if (string.IsNullOrWhiteSpace(pos.VehicleLabel) == false && !positionLookup.ContainsKey(pos.VehicleLabel))
                        {
                            positionLookup[pos.VehicleLabel] = (pos.Location.Latitude, pos.Location.Longitude);
                        }
                    }
                }

                // With this empty default, no vehicle gets a trainId unless the LRV mapping loads
                // successfully within its three-second token.
                IDictionary<string, string> trainByLrv = new Dictionary<string, string>();
                if (_operatorInfoSettings.HasLrvInfo)
                {
                    using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                    var mappedToLrv = await _lrvManagerServices.GetTrainMappedToLrvAsync(cts.Token);
                    if (mappedToLrv.IsSuccess)
                    {
                        trainByLrv = mappedToLrv.Value;
                    }
                }

                // All reachability evidence is bundled once here and queried per vehicle inside
                // the loop.
                var onlineStatusSources = BuildOnlineStatusSources(
                    operatorKey,
                    heartbeats,
                    vpnConnections,
                    openWispDevices,
                    routerStatuses);

                // Builds one response per vehicle record, in the order the vehicle service
                // returned them, whether or not any other source knows the vehicle.
                var responses = new List<VehicleStatusCombinedResponse>();
                foreach (var dto in vehicles.Value)
                {
                    assetTypeById.TryGetValue(dto.AssetTypeId, out var assetType);

                    // Initial GTFS status is UNKNOWN when the vehicle number is not a GTFS label,
                    // otherwise ONLINE or OFFLINE from IsActive. The train lookup below may
                    // replace it.
                    var vehicleGtfsStatus = gtfsStatus.TryGetValue(dto.VehicleNo, out var isOnRoute)
                        ? isOnRoute ? "ONLINE" : "OFFLINE"
                        : "UNKNOWN";

                    // Splits heartbeats by token: anything not starting with mon- (in any case) is
                    // a system heartbeat, and the rest are monitor heartbeats.
                    var vehicleHeartbeats = heartbeatByVehicle.TryGetValue(dto.VehicleNo, out var foundHeartbeats) ? foundHeartbeats : new List<Integration.MQTT.Domain.MTMqttHeartbeat>();
                    var systemHeartbeats = new List<Integration.MQTT.Domain.MTMqttHeartbeat>();
                    var monitorHeartbeats = new List<Integration.MQTT.Domain.MTMqttHeartbeat>();
                    foreach (var hb in vehicleHeartbeats)
                    {
                        if (IsSystemHeartbeat(hb.UnitTokenId))
                        {
                            systemHeartbeats.Add(hb);
                        }
                        else
                        {
                            monitorHeartbeats.Add(hb);
                        }
                    }

                    // System heartbeat details are built once per vehicle and attached to the
                    // response, independent of the monitors.
                    var systemHeartbeatInfos = BuildSystemHeartbeatInfos(systemHeartbeats);
                    var monitors = new List<MonitorStatusInfo>();
                    // A vehicle with no display configuration gets an empty monitor map, so it is
                    // reported with no monitors.
                    var monitorConfigurations = displayByVehicle.TryGetValue(dto.VehicleNo, out var displayConfigurations) ? displayConfigurations.ToMonitors() : new Dictionary<string, Prireto.Evnolia.Domain.Asset.DisplayConfiguration>();
                    var onlineStatus = onlineStatusSources.ResolveOnlineStatus(dto.VehicleNo, monitorConfigurations);

                    if (monitorConfigurations.Any())
                    {
                        foreach (var monitorToken in monitorConfigurations.Keys)
                        {
                            // Drops the first four characters of the token, so mon-2 gives 2 for
                            // the signal key. A token shorter than four characters makes the slice
                            // throw.
                            var monitorSuffix = monitorToken[4..];
                            var monitorInfo = new MonitorStatusInfo
                            {
                                ParentVehicleNo = dto.VehicleNo,
                                Name = monitorToken,
                                Address = "UNKNOWN"
                            };

                            // The monitor's position is the vehicle's position, so every monitor
                            // of a vehicle carries the same coordinates.
                            if (positionLookup.TryGetValue(dto.VehicleNo, out var position))
                            {
                                monitorInfo.DevicePositionLat = position.Latitude;
                                monitorInfo.DevicePositionLong = position.Longitude;
                            }

                            // Picks this monitor's newest heartbeat by LastUpdate, comparing
                            // tokens without regard to case.
                            var latestHeartbeat = monitorHeartbeats
                                .Where(h => h.UnitTokenId.Equals(monitorToken, StringComparison.InvariantCultureIgnoreCase))
                                .OrderByDescending(h => h.LastUpdate)
                                .FirstOrDefault();

                            // First throws if the resolved status has no entry for a configured
                            // token, so ResolveOnlineStatus must return one entry per key of
                            // monitorConfigurations.
                            var monitorOnlineStatus = onlineStatus.Monitors.First(x => x.Name.Equals(monitorToken, StringComparison.InvariantCultureIgnoreCase));
                            monitorInfo.IsOnlineMqtt = monitorOnlineStatus.IsOnlineMqtt;
                            monitorInfo.IsOnlineVpn = monitorOnlineStatus.IsOnlineVpn;
                            monitorInfo.IsOnlineOpenWisp = monitorOnlineStatus.IsOnlineOpenWisp;
                            monitorInfo.LastOnline = monitorOnlineStatus.LastOnline;
                            // The address stays UNKNOWN when the resolver has none. The IsOnline
                            // text is UNKNOWN whenever IsKnown is false, regardless of IsOnline.
                            monitorInfo.Address = monitorOnlineStatus.Address ?? monitorInfo.Address;
                            monitorInfo.IsOnline = !monitorOnlineStatus.IsKnown ? "UNKNOWN" : (monitorOnlineStatus.IsOnline ? "ONLINE" : "OFFLINE");

                            if (latestHeartbeat is not null)
                            {
                                monitorInfo.Uptime = ParsePayloadUptime(latestHeartbeat.PayloadJson);
                                monitorInfo.Warnings = ParseWarnings(latestHeartbeat.PayloadJson);
                            }

                            // A zero uptime falls back to the first subdevice entry in the system
                            // heartbeats whose name starts with this token. Zero results from no
                            // heartbeat, a missing uptime field or an unparsable payload.
                            if (monitorInfo.Uptime == 0)
                            {
                                monitorInfo.Uptime = ParseSubdeviceUptime(systemHeartbeats, monitorToken);
                            }

                            if (deviceVersionByVehicle.TryGetValue(dto.VehicleNo, out var versions))
                            {
                                // VersionInformation joins the entries in source order as 'name:
                                // version' pairs separated by '; '. Versions holds the same
                                // entries sorted by component name, and both stay unset when the
                                // monitor has no version rows.
                                var monitorVersions = versions.Where(v => v.UnitTokenId.Equals(monitorToken, StringComparison.InvariantCultureIgnoreCase)).ToList();
                                if (monitorVersions.Count > 0)
                                {
                                    monitorInfo.VersionInformation = string.Join("; ", monitorVersions.Select(v => v.ComponentName + ": " + v.ComponentVersion));
                                    monitorInfo.Versions = monitorVersions.OrderBy(v => v.ComponentName).Select(v => new MonitorComponentInfo { Name = v.ComponentName, Version = v.ComponentVersion }).ToList();
                                }
                            }

                            if (serviceStatusByVehicle.TryGetValue(dto.VehicleNo, out var serviceStatusList))
                            {
                                // When the vehicle has service rows, Services is set even if none
                                // match this monitor, giving an empty list. It stays unset only
                                // when the vehicle has no service rows at all.
                                var monitorServices = serviceStatusList.Where(s => s.UnitTokenId.Equals(monitorToken, StringComparison.InvariantCultureIgnoreCase))
                                             .OrderBy(s => s.ServiceName)
                                             .Select(s => new MonitorServiceInfo { Name = s.ServiceName, Status = s.ServiceStatus, Version = s.ServiceVersion })
                                             .ToList();
                                monitorInfo.Services = monitorServices;
                            }

                            // For example, operator opA, vehicle 101 and token mon-2 give the key
                            // opA-101-2. Without a matching key, the signal strength stays unset.
                            var signalKey = $"{operatorKey}-{dto.VehicleNo}-{monitorSuffix}";
                            if (signalStrengthMap.TryGetValue(signalKey, out var signalStrength))
                            {
                                monitorInfo.SignalStrength = signalStrength;
                            }

                            monitors.Add(monitorInfo);
                        }
                    }

                    var additionalInfos = new Dictionary<string, object>();
                    var gtfsLookupKey = dto.VehicleNo;
                    // An LRV mapping keyed LRV{VehicleNo} switches the GTFS lookup to the train
                    // id. For example, vehicle 12 with LRV12 mapped to T5 and T5 active gives
                    // trainId T5 and ONLINE. If T5 has no GTFS entry, the status from the vehicle
                    // number lookup stays.
                    if (trainByLrv.TryGetValue($"LRV{dto.VehicleNo}", out var trainId))
                    {
                        additionalInfos["trainId"] = trainId;
                        gtfsLookupKey = trainId;
                    }

                    if (gtfsStatus.TryGetValue(gtfsLookupKey, out var isTrainActive))
                    {
                        vehicleGtfsStatus = isTrainActive ? "ONLINE" : "OFFLINE";
                    }

                    // VehicleName carries FleetId. A missing asset type becomes a new AssetType
                    // and an empty concession, so Asset itself is never null for filtering and
                    // export.
                    var response = new VehicleStatusCombinedResponse
                    {
                        VehicleNo = dto.VehicleNo,
                        VehicleName = dto.FleetId,
                        IsActive = onlineStatus.IsActive,
                        IsOnlineR1 = onlineStatus.IsOnlineR1,
                        R1IPAddress = dto.R1IPAddress,
                        IsOnlineR5 = onlineStatus.IsOnlineR5,
                        R5IPAddress = dto.R5IPAddress,
                        GtfsStatus = vehicleGtfsStatus,
                        LastOnline = onlineStatus.LastOnline,
                        Monitors = monitors,
                        SystemHeartbeats = systemHeartbeatInfos,
                        Alerts = BuildAlertInfos(alertsByVehicle, dto.VehicleNo),
                        Asset = assetType ?? new AssetType(),
                        Concession = assetType?.Concession ?? string.Empty,
                        AssetId = dto.AssetTypeId,
                        AdditionalInfos = additionalInfos
                    };

                    responses.Add(response);
                }

                sw.Stop();
                _logger.LogInformation("LoadCombinedByOperatorAsync retrieved [{count}] vehicles in [{elapsed}] ms", responses.Count, sw.ElapsedMilliseconds);

                return responses;
            });

            // A null from the cache is reported as No data found, as is a list that the filter
            // empties.
            if (result is null)
            {
                return Response<IList<VehicleStatusCombinedResponse>>.Error("No data found");
            }

            var filtered = ApplyFilter(result, filter);
            return filtered.Count > 0 ? Response<IList<VehicleStatusCombinedResponse>>.Success(filtered) : Response<IList<VehicleStatusCombinedResponse>>.Error("No data found");
        }

        public async Task<IList<VehicleDeviceReachability>> LoadDeviceReachabilityAsync(string operatorKey)
        {
            // Reachability needs only vehicles, heartbeats, router status, OpenWisp and optional
            // VPN data for the R1 and R5 flags, and this result is not cached.
            Task<Response<IList<Domain.Asset.Vehicle>>> vehiclesTask = _vehicleServices.LoadVehiclesAsync();
            Task<IList<Integration.MQTT.Domain.MTMqttHeartbeat>> heartbeatsTask = _mqttDataAccessServices.LoadLatestHeartbeatsByOperatorAsync(operatorKey);
            Task<Response<IEnumerable<RouterOnlineStatus>>> routerStatusTask = LoadRouterStatusAsync();
            Task<OpenWispDeviceListResult> openWispTask = OpenWispSnapshotLoader.LoadAsync(this._openWispApiServices, _logger);
            Task<IList<Integration.Fortigate.Domain.VPNConnection>> vpnTask = _operatorInfoSettings.UseIpSec
                ? DoLoadFortigateConnectionsAsync()
                : Task.FromResult<IList<Integration.Fortigate.Domain.VPNConnection>>(new List<Integration.Fortigate.Domain.VPNConnection>());

            await Task.WhenAll(vehiclesTask, heartbeatsTask, routerStatusTask, vpnTask, openWispTask);

            Response<IList<Domain.Asset.Vehicle>> vehicles = await vehiclesTask;
            IList<Integration.MQTT.Domain.MTMqttHeartbeat> heartbeats = await heartbeatsTask;
            Response<IEnumerable<RouterOnlineStatus>> routerStatusResponse = await routerStatusTask;
            IList<Integration.Fortigate.Domain.VPNConnection> vpnConnections = await vpnTask;
            OpenWispDeviceListResult openWispDevices = await openWispTask;

            // Returns an empty list, not an error, when vehicles fail to load or none exist.
            if (!vehicles.IsSuccess || vehicles.Value.Count == 0)
            {
                return new List<VehicleDeviceReachability>();
            }

            var routerStatuses = routerStatusResponse.IsSuccess ? routerStatusResponse.Value.ToList() : new List<RouterOnlineStatus>();

            var onlineStatusSources = BuildOnlineStatusSources(
                operatorKey,
                heartbeats,
                vpnConnections,
                openWispDevices,
                routerStatuses);

            var result = new List<VehicleDeviceReachability>();
            foreach (var dto in vehicles.Value)
            {
                // No monitor configurations are passed, and only the R1 and R5 flags are taken
                // from the result.
                var onlineStatus = onlineStatusSources.ResolveOnlineStatus(dto.VehicleNo, null);
                result.Add(new VehicleDeviceReachability
                {
                    VehicleNo = dto.VehicleNo,
                    VehicleName = dto.FleetId,
                    IsOnlineR1 = onlineStatus.IsOnlineR1,
                    R1IPAddress = dto.R1IPAddress,
                    IsOnlineR5 = onlineStatus.IsOnlineR5,
                    R5IPAddress = dto.R5IPAddress
                });
            }

            _logger.LogDebug("LoadDeviceReachabilityAsync resolved [{count}] vehicles", result.Count);
            return result;
        }

        /// <summary>
        /// Skips the router call when the RouterBackgroundServiceEnabled flag under
        /// BackgroundServicesSettings is false. It then returns a successful empty list, so callers
        /// see no router data rather than a failure.
        /// </summary>
        private Task<Response<IEnumerable<RouterOnlineStatus>>> LoadRouterStatusAsync()
        {
            if (!ConfigurationHelper.GetBooleanValue("BackgroundServicesSettings", "RouterBackgroundServiceEnabled"))
            {
                return Task.FromResult(Response<IEnumerable<RouterOnlineStatus>>.Success(new List<RouterOnlineStatus>()));
            }

            return _routerServices.GetR1OnlineStatusAsync();
        }

        /// <summary>
        /// Both the combined and reachability paths build their sources here, so they share the
        /// MQTT online window, R5 slot, online check settings and monitor check rules. The literal
        /// true and null arguments are fixed for both paths.
        /// </summary>
        private OnlineStatusSources BuildOnlineStatusSources(
            string operatorKey,
            IList<Integration.MQTT.Domain.MTMqttHeartbeat> heartbeats,
            IList<Integration.Fortigate.Domain.VPNConnection> vpnConnections,
            OpenWispDeviceListResult openWispDevices,
            IList<RouterOnlineStatus> routerStatuses)
        {
            return new OnlineStatusSources(
                operatorKey,
                _mqttClientSettings.OnlineIndicatorSecond,
                _vehicleInfoSettings.R5Slot,
                _operatorInfoSettings.OnlineCheck,
                heartbeats,
                vpnConnections,
                openWispDevices.Devices,
                openWispDevices.IsStale,
                openWispDevices.LastCheckedUtc,
                routerStatuses,
                true,
                null,
                _monitorOnlineCheckResolver.Build());
        }

        /// <summary>
        /// Filters combine as AND, with each set field narrowing the sequence further. A null
        /// filter returns the input list itself, while a filter with no fields set returns a new
        /// list holding every entry.
        /// </summary>
        private static IList<VehicleStatusCombinedResponse> ApplyFilter(IList<VehicleStatusCombinedResponse> list, VehicleStatusFilter? filter)
        {
            if (filter is null)
            {
                return list;
            }

            IEnumerable<VehicleStatusCombinedResponse> filtered = list.AsEnumerable();

            if (!string.IsNullOrWhiteSpace(filter.VehicleName))
            {
                // Vehicle name is a case-insensitive substring match.
                filtered = filtered.Where(v => v.VehicleName.Contains(filter.VehicleName, StringComparison.InvariantCultureIgnoreCase));
            }

            if (filter.IsActive.HasValue)
            {
                filtered = filtered.Where(v => v.IsActive == filter.IsActive.Value);
            }

            if (filter.ConfigId.HasValue)
            {
                filtered = filtered.Where(v => v.Asset.ConfigId == filter.ConfigId.Value);
            }

            if (filter.ConcessionId.HasValue)
            {
                // ConcessionId is compared against the asset type's Id.
                filtered = filtered.Where(v => v.Asset.Id == filter.ConcessionId.Value);
            }

            if (filter.LastOnline.HasValue)
            {
                // Compares calendar dates only, so any time on the given day matches. Vehicles
                // without LastOnline are excluded.
                filtered = filtered.Where(v => v.LastOnline.HasValue && v.LastOnline.Value.Date == filter.LastOnline.Value.Date);
            }

            if (!string.IsNullOrWhiteSpace(filter.GtfsStatus))
            {
                // GTFS status must match exactly apart from case, so online matches ONLINE.
                filtered = filtered.Where(v => v.GtfsStatus.Equals(filter.GtfsStatus, StringComparison.InvariantCultureIgnoreCase));
            }

            return filtered.ToList();
        }

        /// <summary>
        /// Reuses the combined load, so the export reflects the same cached data and filter. A
        /// failed or empty result yields an error instead of a stream.
        /// </summary>
        public async Task<Response<Stream>> ExportCombinedToExcelAsync(string operatorKey, VehicleStatusFilter? filter = null)
        {
            var result = await LoadCombinedByOperatorAsync(operatorKey, filter);

            if (!result.IsSuccess || result.Value.Count == 0)
            {
                return Response<Stream>.Error("No data to export");
            }

            var data = result.Value;
            // The vehicle with the most monitors decides how many per-monitor columns each grouped
            // header spans. Vehicles with fewer monitors get filler values in the extra columns.
            var maxMonitors = data.Max(v => v.Monitors.Count);

            using var wb = new XLWorkbook();
            var ws = wb.Worksheets.Add("Vehicle Status");

            // When a filter is given, its set fields are listed at the top, followed by one blank
            // row. For example, with only VehicleName set, the title goes in row 1 and the name in
            // row 2. Row 3 stays blank and the header starts in row 4.
            var row = 1;
            if (filter is not null)
            {
                ws.Cell(row, 1).Value = "Filters Applied:";
                ws.Cell(row, 1).Style.Font.Bold = true;
                row++;

                if (!string.IsNullOrWhiteSpace(filter.VehicleName))
                    ws.Cell(row++, 1).Value = $"Vehicle Name: {filter.VehicleName}";
                if (filter.IsActive.HasValue)
                    ws.Cell(row++, 1).Value = $"Is Active: {filter.IsActive}";
                if (filter.ConfigId.HasValue)
                    ws.Cell(row++, 1).Value = $"Config ID: {filter.ConfigId}";
                if (filter.ConcessionId.HasValue)
                    ws.Cell(row++, 1).Value = $"Concession ID: {filter.ConcessionId}";
                if (filter.LastOnline.HasValue)
                    ws.Cell(row++, 1).Value = $"Last Online: {filter.LastOnline:yyyy-MM-dd}";
                if (!string.IsNullOrWhiteSpace(filter.GtfsStatus))
                    ws.Cell(row++, 1).Value = $"GTFS Status: {filter.GtfsStatus}";

                row++;
            }

            var colIndex = 1;
            var headerRow1 = row;

            // Asset ID and the five single headers are merged down across both header rows. The
            // seven grouped headers span maxMonitors columns in the first row, with mon-1 to mon-n
            // beneath them.
            ws.Cell(row, colIndex).Value = "Asset ID";
            ws.Range(row, colIndex, row + 1, colIndex).Merge().Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
            colIndex++;

            var groupedHeaders = new[] { "VPN Status", "MQTT Status", "Signal Strength", "Last Online", "Uptime", "Version Information", "Device Position" };
            // With maxMonitors 2, Asset ID sits in column 1 and the grouped headers fill columns 2
            // to 15. The single headers take columns 16 to 20, so totalColumns is 20.
            foreach (var header in groupedHeaders)
            {
                var startCol = colIndex;
                for (var i = 0; i < maxMonitors; i++)
                    colIndex++;

                // A span of a single column is not merged.
                if (maxMonitors > 1)
                    ws.Range(row, startCol, row, colIndex - 1).Merge();

                ws.Cell(row, startCol).Value = header;
            }

            var singleHeaders = new[] { "Device Status", "GTFS Status", "Concession", "Asset", "System Configuration" };
            foreach (var header in singleHeaders)
            {
                ws.Cell(row, colIndex).Value = header;
                ws.Range(row, colIndex, row + 1, colIndex).Merge().Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
                colIndex++;
            }

            var totalColumns = colIndex - 1;
            var headerRange = ws.Range(headerRow1, 1, headerRow1, totalColumns);
            headerRange.Style.Font.Bold = true;
            headerRange.Style.Fill.BackgroundColor = XLColor.FromArgb(68, 114, 196);
            headerRange.Style.Font.FontColor = XLColor.White;
            headerRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

            row++;
            var row2 = row;
            // The sub-header labels restart at column 2 and repeat mon-1 to mon-n under each
            // grouped header.
            colIndex = 2;
            foreach (var _ in groupedHeaders)
            {
                for (var i = 1; i <= maxMonitors; i++)
                {
                    ws.Cell(row, colIndex++).Value = $"mon-{i}";
                }
            }

            var subHeaderRange = ws.Range(row2, 2, row2, colIndex - 1);
            subHeaderRange.Style.Font.Bold = true;
            subHeaderRange.Style.Fill.BackgroundColor = XLColor.FromArgb(91, 155, 213);
            subHeaderRange.Style.Font.FontColor = XLColor.White;
            subHeaderRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

            row++;
            // Each data row must write its columns in the header order: seven blocks of
            // maxMonitors cells, then the five single columns. Monitors are placed by their
            // position in the list, not by name.
            foreach (var vehicle in data)
            {
                colIndex = 1;
                ws.Cell(row, colIndex++).Value = vehicle.VehicleNo;

                for (var i = 0; i < maxMonitors; i++)
                {
                    MonitorStatusInfo? monitor = i < vehicle.Monitors.Count ? vehicle.Monitors[i] : null;
                    // Missing monitors show DOWN and OFFLINE, and blanks for the other per-monitor
                    // values.
                    ws.Cell(row, colIndex++).Value = monitor?.IsOnlineVpn == true ? "UP" : "DOWN";
                }

                for (var i = 0; i < maxMonitors; i++)
                {
                    MonitorStatusInfo? monitor = i < vehicle.Monitors.Count ? vehicle.Monitors[i] : null;
                    ws.Cell(row, colIndex++).Value = monitor?.IsOnlineMqtt == true ? "ONLINE" : "OFFLINE";
                }

                for (var i = 0; i < maxMonitors; i++)
                {
                    MonitorStatusInfo? monitor = i < vehicle.Monitors.Count ? vehicle.Monitors[i] : null;
                    ws.Cell(row, colIndex++).Value = monitor?.SignalStrength;
                }

                for (var i = 0; i < maxMonitors; i++)
                {
                    MonitorStatusInfo? monitor = i < vehicle.Monitors.Count ? vehicle.Monitors[i] : null;
                    ws.Cell(row, colIndex++).Value = monitor?.LastOnline?.ToString("yyyy-MM-dd HH:mm:ss") ?? "";
                }

                for (var i = 0; i < maxMonitors; i++)
                {
                    MonitorStatusInfo? monitor = i < vehicle.Monitors.Count ? vehicle.Monitors[i] : null;
                    ws.Cell(row, colIndex++).Value = FormatUptime(monitor?.Uptime);
                }

                for (var i = 0; i < maxMonitors; i++)
                {
                    MonitorStatusInfo? monitor = i < vehicle.Monitors.Count ? vehicle.Monitors[i] : null;
                    ws.Cell(row, colIndex++).Value = monitor?.VersionInformation ?? "";
                }

                for (var i = 0; i < maxMonitors; i++)
                {
                    MonitorStatusInfo? monitor = i < vehicle.Monitors.Count ? vehicle.Monitors[i] : null;
                    if (monitor is not null && monitor.DevicePositionLat.HasValue && monitor.DevicePositionLong.HasValue)
                    {
                        ws.Cell(row, colIndex++).Value = $"{monitor.DevicePositionLat},{monitor.DevicePositionLong}";
                    }
                    else
                    {
                        ws.Cell(row, colIndex++).Value = "";
                    }
                }

                // Device Status comes from IsActive. Asset shows ShortName, falling back to Type
                // when ShortName is null.
                ws.Cell(row, colIndex++).Value = vehicle.IsActive ? "ONLINE" : "OFFLINE";
                ws.Cell(row, colIndex++).Value = vehicle.GtfsStatus;
                ws.Cell(row, colIndex++).Value = vehicle.Concession;
                ws.Cell(row, colIndex++).Value = vehicle.Asset.ShortName ?? vehicle.Asset.Type;
                ws.Cell(row, colIndex++).Value = vehicle.Asset.ConfigId;

                row++;
            }

            // Freezing at row2 keeps the filter lines and both header rows in view when scrolling.
            ws.Columns().AdjustToContents();
            ws.SheetView.FreezeRows(row2);

            // The stream is rewound to position 0 so the caller reads from the start. The caller
            // owns the stream, while the workbook is disposed here.
            var memoryStream = new MemoryStream();
            wb.SaveAs(memoryStream);
            memoryStream.Position = 0;

            return Response<Stream>.Success(memoryStream);
        }


        /// <summary>
        /// Expects a JSON object that maps keys such as opA-101-2 to integers. Any HTTP or JSON
        /// failure is logged as a warning and yields an empty map, and a body of null also gives an
        /// empty map, so signal strength just stays unset.
        /// </summary>
        private async Task<Dictionary<string, int>> LoadSignalStrengthAsync()
        {
            try
            {
                var json = await _httpClient.GetStringAsync(this._operatorInfoSettings.WifiSignalStrengthUrl);
                return JsonConvert.DeserializeObject<Dictionary<string, int>>(json) ?? new Dictionary<string, int>();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to load wifi signal strength from [{url}]", this._operatorInfoSettings.WifiSignalStrengthUrl);
                return new Dictionary<string, int>();
            }
        }

        /// <summary>
        /// Case-insensitive prefix test: MON-1 counts as a monitor, and anything else, such as
        /// router, as a system unit. A null token would throw.
        /// </summary>
        private static bool IsSystemHeartbeat(string unitTokenId)
        {
            return !unitTokenId.StartsWith("mon-", StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Produces one entry per system heartbeat, in input order. Each payload is parsed
        /// separately for uptime, warnings and subdevices, so a bad payload only blanks those
        /// fields.
        /// </summary>
        private static IList<SystemHeartbeatInfo> BuildSystemHeartbeatInfos(IList<Integration.MQTT.Domain.MTMqttHeartbeat> systemHeartbeats)
        {
            var list = new List<SystemHeartbeatInfo>();
            foreach (var hb in systemHeartbeats)
            {
                var info = new SystemHeartbeatInfo
                {
                    Name = hb.UnitTokenId,
                    Uptime = ParsePayloadUptime(hb.PayloadJson),
                    Warnings = ParseWarnings(hb.PayloadJson),
                    LastUpdate = hb.LastUpdate,
                    Subdevices = ParseSubdevices(hb.PayloadJson)
                };
                list.Add(info);
            }
            return list;
        }

        /// <summary>
        /// Reads the top-level warnings array and turns each element into 'name: message'. A
        /// missing field leaves its side blank, so an element with only message x gives ': x'.
        /// Empty input, absent warnings or any parse error give an empty array.
        /// </summary>
        private static string[] ParseWarnings(string payloadJson)
        {
            if (string.IsNullOrWhiteSpace(payloadJson))
            {
                return Array.Empty<string>();
            }

            try
            {
                var payload = JObject.Parse(payloadJson);
                var warnings = payload["warnings"];
                if (warnings is null || !warnings.HasValues)
                {
                    return Array.Empty<string>();
                }

                return warnings.Select(w => $"{w["name"]}: {w["message"]}").ToArray();
            }
            catch
            {
                return Array.Empty<string>();
            }
        }

        /// <summary>
        /// Parses the subdevice_heartbeats array. An exception partway through returns the entries
        /// built so far rather than none.
        /// </summary>
        private static IList<SubdeviceHeartbeatInfo> ParseSubdevices(string payloadJson)
        {
            var result = new List<SubdeviceHeartbeatInfo>();
            if (string.IsNullOrWhiteSpace(payloadJson))
            {
                return result;
            }

            try
            {
                var payload = JObject.Parse(payloadJson);
                var subdevices = payload["subdevice_heartbeats"];
                if (subdevices is null || !subdevices.HasValues)
                {
                    return result;
                }

                foreach (var sub in subdevices)
                {
                    // Within each entry, missing text fields become empty strings, an unparsable
                    // uptime becomes 0, and an unparsable timestamp becomes null. The timestamp is
                    // parsed with the current culture, and the raw xstatus text is kept next to
                    // its decoded description.
                    var xstatus = sub["xstatus"]?.ToString() ?? string.Empty;
                    var info = new SubdeviceHeartbeatInfo
                    {
                        Name = sub["name"]?.ToString() ?? string.Empty,
                        Uptime = long.TryParse(sub["uptime"]?.ToString(), out var up) ? up : 0,
                        Status = xstatus,
                        StatusDescription = ParseStatusDescription(xstatus),
                        Hostname = sub["hostname"]?.ToString() ?? string.Empty,
                        Timestamp = DateTime.TryParse(sub["timestamp"]?.ToString(), out var ts) ? ts : null,
                        Warnings = sub["warnings"] is not null && sub["warnings"]!.HasValues
                            ? sub["warnings"]!.Select(w => $"{w["name"]}: {w["message"]}").ToArray()
                            : Array.Empty<string>()
                    };
                    result.Add(info);
                }

                return result;
            }
            catch
            {
                return result;
            }
        }

        /// <summary>
        /// Copies the vehicle's alerts one to one. A vehicle with no alerts gets an empty list
        /// rather than null.
        /// </summary>
        private static IList<AlertInfo> BuildAlertInfos(
            IDictionary<string, IList<Integration.MQTT.Domain.MTMqttAlert>> alertsByVehicle,
            string vehicleNo)
        {
            if (alertsByVehicle.TryGetValue(vehicleNo, out var alerts))
            {
                return alerts.Select(a => new AlertInfo
                {
                    Topic = a.Topic,
                    UnitTokenId = a.UnitTokenId,
                    MessageType = a.MessageType,
                    PayloadJson = a.PayloadJson,
                    LastUpdate = a.LastUpdate
                }).ToList();
            }

            return new List<AlertInfo>();
        }

        /// <summary>
        /// Decodes the hex status through XStatusParser and returns the text of one fixed entry of
        /// DeviceStatuses. Blank input or any exception, including an index past the end, gives an
        /// empty string.
        /// </summary>
        private static string ParseStatusDescription(string xstatusHex)
        {
            if (string.IsNullOrWhiteSpace(xstatusHex))
            {
                return string.Empty;
            }

            try
            {
                var decoded = XStatusParser.FromHexString(xstatusHex);
                return decoded?.DeviceStatuses?[9]?.ToString() ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Null, zero or negative input gives an empty cell. For example, 90061 s gives 1d 1h 1m,
        /// 3720 s gives 1h 2m and 125 s gives 2m 5s, so seconds appear only below one hour.
        /// </summary>
        private static string FormatUptime(long? seconds)
        {
            if (!seconds.HasValue || seconds <= 0)
            {
                return "";
            }
            var ts = TimeSpan.FromSeconds(seconds.Value);
            if (ts.Days > 0)
            {
                return $"{ts.Days}d {ts.Hours}h {ts.Minutes}m";
            }
            if (ts.Hours > 0)
            {
                return $"{ts.Hours}h {ts.Minutes}m";
            }
            return $"{ts.Minutes}m {ts.Seconds}s";
        }

        /// <summary>
        /// Reads the top-level uptime field as a whole number. A decimal such as 12.5, a missing
        /// field, a non-object payload or invalid JSON all give 0.
        /// </summary>
        private static long ParsePayloadUptime(string payloadJson)
        {
            if (string.IsNullOrWhiteSpace(payloadJson))
            {
                return 0;
            }
            try
            {
                var payload = JObject.Parse(payloadJson);
                return long.TryParse(payload["uptime"]?.ToString(), out var uptime) ? uptime : 0;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Scans the system heartbeats in order and returns at the first subdevice whose name
        /// starts with the monitor token, ignoring case. That match ends the search even when its
        /// uptime fails to parse and yields 0, and malformed payloads are skipped.
        /// </summary>
        private static long ParseSubdeviceUptime(
            IList<Integration.MQTT.Domain.MTMqttHeartbeat> systemHeartbeats,
            string monitorToken)
        {
            foreach (var hb in systemHeartbeats)
            {
                if (string.IsNullOrWhiteSpace(hb.PayloadJson))
                {
                    continue;
                }
                try
                {
                    var payload = JObject.Parse(hb.PayloadJson);
                    var subdevices = payload["subdevice_heartbeats"];
                    if (subdevices is null || !subdevices.HasValues)
                    {
                        continue;
                    }
                    foreach (var sub in subdevices)
                    {
                        var name = sub["name"]?.ToString();
                        if (name is not null && name.StartsWith(monitorToken, StringComparison.InvariantCultureIgnoreCase))
                        {
                            return long.TryParse(sub["uptime"]?.ToString(), out var subUptime) ? subUptime : 0;
                        }
                    }
                }
                catch
                {
                    continue;
                }
            }
            return 0;
        }

        /// <summary>
        /// Handles the loading of Fortigate connections
        /// </summary>
        /// <returns>Fortigate connection list</returns>
        private async Task<IList<Integration.Fortigate.Domain.VPNConnection>> DoLoadFortigateConnectionsAsync(CancellationToken cancellationToken = default)
        {
            // Fetches the VPN connection list and passes the response on for filtering.
            var response = await this._fortigateServices.LoadConnectionInfoAsync(cancellationToken);
            return GetVpnConnections(response);
        }

        /// <summary>
        /// Filter out unnecessary connection results
        /// </summary>
        /// <param name="response">The response from the Fortigate service</param>
        /// <returns>A filtered list of Fortigate connections</returns>
        private IList<Integration.Fortigate.Domain.VPNConnection> GetVpnConnections(Response<IList<Integration.Fortigate.Domain.VPNConnection>> response)
        {
            // A failed response is logged as an error and turned into an empty list, so callers
            // carry on without VPN data.
            if (!response.IsSuccess)
            {
                this._logger.LogError("DoLoadFortigateConnections. Failed to load connection info: {errorMessage}", response.Message);
                return new List<Integration.Fortigate.Domain.VPNConnection>();
            }

            // Drops entries without a NormalizedUser and sorts the rest by it using the default
            // string comparer.
            var data = response.Value
                                    .Where(item => !string.IsNullOrEmpty(item.NormalizedUser))
                                    .OrderBy(item => item.NormalizedUser)
                                    .ToList();

            return data;
        }
    }
}
