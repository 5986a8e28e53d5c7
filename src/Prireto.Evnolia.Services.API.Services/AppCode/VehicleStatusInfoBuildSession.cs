/*
 * Merges vehicle records with VPN connections, GTFS vehicle positions, MQTT heartbeats, OpenWisp
 * devices and device campaign entries into one VehicleStatusInformation per vehicle, then sets
 * each one's online and active flags. Callers fill the session through the Add overloads, which
 * only append to per-source lists, and then call GetResult. GetResult reads those lists together
 * with the shared GTFS stores and the settings captured at construction. It takes one of two
 * paths: a single vehicle is updated directly from whole source lists, while several vehicles go
 * into a name-keyed table that later sources can update but never add vehicles to.
 */
using Prireto.Common.DataAccess.PostgreSQL.Utils;
using Prireto.Integration.Fortigate.Domain;
using Prireto.Integration.GTFS.DataAccess.Domain;
using Prireto.Integration.GTFS.DataAccess.Interfaces;
using Prireto.Integration.Mikrotik.Domain;
using Prireto.Integration.MQTT.Domain;
using Prireto.Integration.MQTT.Interfaces;
using Prireto.Integration.OpenWisp.Services.Domain;
using Prireto.Integration.Odoo.API.Domain.Vehicle;
using Prireto.Evnolia.DataAccess.Interfaces;
using Prireto.Evnolia.Domain.Campaign;
using Prireto.Evnolia.Domain.Settings;
using Prireto.Evnolia.Services.API.Domain;
using Prireto.Evnolia.Services.API.Interfaces;
using Prireto.Evnolia.Services.API.Interfaces.Vehicle;
using Prireto.Evnolia.Services.API.Services.Extensions;
using Prireto.Evnolia.Services.API.Services.Utils;
using Prireto.Evnolia.Services.API.Services.AppCode.Extensions;
using Microsoft.Extensions.Logging;

namespace Prireto.Evnolia.Services.API.Services.AppCode
{
    /// <summary>
    /// Holds the per-build input lists that Add appends to and GetResult reads; nothing here clears
    /// them, so each GetResult call sees all data added so far.
    /// </summary>
    public class VehicleStatusInfoBuildSession : IVehicleStatusInfoBuildSession
    {
        private IAssetTypeProvider _assetTypeProvider;
        private IGtfsApiStore _gtfsApiStore;
        private IGtfsStaticStore _gtfsStaticStore;
        private MonitorOnlineCheckResolver _monitorOnlineCheckResolver;
        private readonly ILogger<VehicleStatusInfoBuildSession> _logger;
        private readonly MqttClientSettings _mqttClientSettings;
        private readonly VehicleInfoSettings _vehicleInfoSettings;
        private readonly OperatorInfoSettings _operatorInfoSettings;
        private readonly IList<Vehicle> _vehicles;
        private readonly IList<MKActiveConnection> _awsConnections;
        private readonly IList<VPNConnection> _vpnConnections;
        private readonly IList<MTMqttHeartbeat> _mqttHeartbeats;
        private readonly IList<DeviceCampaignInfo> _deviceCampaigns;
        private readonly IList<OpenWispDevice> _openWispDevices;
        /// <summary>
        /// Stale flag and last check time for the OpenWisp data; each OpenWisp Add call overwrites
        /// them, and GetResult hands them to OnlineStatusSources.
        /// </summary>
        private bool _openWispIsStale;
        private DateTime? _openWispLastCheckedUtc;

        public VehicleStatusInfoBuildSession(IAssetTypeProvider assetTypeProvider,
                                             IGtfsApiStore gtfsApiStore,
                                             IGtfsStaticStore gtfsStaticStore,
                                             IMqttClientSettingsProvider mqttClientSettingsProvider,
                                             IVehicleInfoSettingsProvider vehicleInfoSettingsProvider,
                                             IOperatorInfoSettingsProvider operatorInfoSettingsProvider,
                                             MonitorOnlineCheckResolver monitorOnlineCheckResolver,
                                             ILoggerFactory loggerFactory)
        {
            _assetTypeProvider = assetTypeProvider;
            _gtfsApiStore = gtfsApiStore;
            _gtfsStaticStore = gtfsStaticStore;
            _monitorOnlineCheckResolver = monitorOnlineCheckResolver;
            _logger = loggerFactory.CreateLogger<VehicleStatusInfoBuildSession>();
            // Each settings provider is read once here, so GetResult uses the objects returned at
            // construction rather than querying the providers again.
            _mqttClientSettings = mqttClientSettingsProvider.Get();
            _vehicleInfoSettings = vehicleInfoSettingsProvider.Get();
            _operatorInfoSettings = operatorInfoSettingsProvider.Get();
            _vehicles = new List<Vehicle>();
            _awsConnections = new List<MKActiveConnection>();
            _vpnConnections = new List<VPNConnection>();
            _mqttHeartbeats = new List<MTMqttHeartbeat>();
            _deviceCampaigns = new List<DeviceCampaignInfo>();
            _openWispDevices = new List<OpenWispDevice>();
        }

        /// <summary>
        /// In the multi-vehicle path of GetResult these records decide which entries exist, because
        /// every other source only updates entries already keyed by vehicle name.
        /// </summary>
        public void Add(IList<Vehicle> items)
        {
            foreach (Vehicle item in items)
            {
                _vehicles.Add(item);
            }
        }

        public void Add(IList<MKActiveConnection> items)
        {
            foreach (MKActiveConnection item in items)
            {
                _awsConnections.Add(item);
            }
        }

        public void Add(IList<VPNConnection> items)
        {
            foreach (VPNConnection item in items)
            {
                _vpnConnections.Add(item);
            }
        }

        public void Add(IList<MTMqttHeartbeat> items)
        {
            foreach (MTMqttHeartbeat item in items)
            {
                _mqttHeartbeats.Add(item);
            }
        }

        /// <summary>
        /// Unlike the other overloads, this one also replaces the stale flag and last-checked time
        /// on every call, so after several calls the devices from all of them are kept but only the
        /// last call's flag and time apply.
        /// </summary>
        public void Add(IList<OpenWispDevice> items, bool isStale = false, DateTime? lastCheckedUtc = null)
        {
            _openWispIsStale = isStale;
            _openWispLastCheckedUtc = lastCheckedUtc;

            foreach (OpenWispDevice item in items)
            {
                _openWispDevices.Add(item);
            }
        }

        public IList<VehicleStatusInformation> GetResult()
        {
            LogStatistics();

            List<VehicleStatusInformation> result = new List<VehicleStatusInformation>();
            // With no vehicles there is no operator key to read, so an empty list is returned
            // before _vehicles[0] is touched.
            if (_vehicles.Count == 0)
            {
                return result;
            }

            // The first vehicle's operator key is used for every secondary source below, so those
            // records are matched as if every vehicle belonged to this operator.
            string operatorKey = _vehicles[0].OperatorKey;
            int onlineIndicatorSecond = _mqttClientSettings.OnlineIndicatorSecond;
            int r5Slot = _vehicleInfoSettings.R5Slot;
            OnlineCheck onlineCheck = _operatorInfoSettings.OnlineCheck;

            // Bundles the thresholds and the collected heartbeat, VPN and OpenWisp data so
            // ApplyOnlineStatus resolves every vehicle against the same sources; the monitor check
            // resolver is built once per GetResult call.
            OnlineStatusSources onlineStatusSources =
                new OnlineStatusSources(
                    operatorKey,
                    onlineIndicatorSecond,
                    r5Slot,
                    onlineCheck,
                    _mqttHeartbeats,
                    _vpnConnections,
                    _openWispDevices,
                    _openWispIsStale,
                    _openWispLastCheckedUtc,
                    null,
                    true,
                    null,
                    _monitorOnlineCheckResolver.Build());

            // A single vehicle skips name lookups: whole source lists are passed to the UpdateFrom
            // extensions, with the asset type name looked up by the vehicle's Id.
            if (_vehicles.Count == 1)
            {
                string vehicleNo = _vehicles[0].Id;
                string assetTypeName = _assetTypeProvider.GetAssetTypeName(vehicleNo);

                VehicleStatusInformation item =
                    new VehicleStatusInformation()
                    {
                        Id = vehicleNo,
                        OperatorKey = _vehicles[0].OperatorKey,
                        VehicleNo = _vehicles[0].VehicleNo
                    };

                item.UpdateFrom(_vehicles[0], assetTypeName);
                item.UpdateFrom(_vpnConnections, assetTypeName);
                item.UpdateFrom(_gtfsApiStore.VehiclePositions, _gtfsStaticStore.RoutesById, assetTypeName);
                item.UpdateFrom(_mqttHeartbeats, assetTypeName);
                item.UpdateFrom(_deviceCampaigns);

                ApplyOnlineStatus(onlineStatusSources, item);
                result.Add(item);
            }
            else
            {
                // Keys are Vehicle.Name values compared ignoring case, so "A1" and "a1" land on
                // one entry. Vehicles go in first because each later source only updates an
                // existing entry and drops records whose name has no match.
                Dictionary<string, VehicleStatusInformation> vehicleStatusInformationTable = new(StringComparer.InvariantCultureIgnoreCase);

                foreach (Vehicle vehicle in _vehicles)
                {
                    AddOrUpdateFromItem(vehicleStatusInformationTable, vehicle);
                }

                foreach (VPNConnection vpnConnection in _vpnConnections)
                {
                    AddOrUpdateFromItem(vehicleStatusInformationTable, vpnConnection, operatorKey);
                }

                foreach (VehiclePosition vehiclePosition in _gtfsApiStore.VehiclePositions)
                {
                    AddOrUpdateFromItem(vehicleStatusInformationTable, vehiclePosition, operatorKey);
                }

                foreach (MTMqttHeartbeat mqttHeartbeat in _mqttHeartbeats)
                {
                    AddOrUpdateFromItem(vehicleStatusInformationTable, mqttHeartbeat, operatorKey);
                }

                foreach (DeviceCampaignInfo deviceCampaignInfo in _deviceCampaigns)
                {
                    AddOrUpdateFromItem(vehicleStatusInformationTable, deviceCampaignInfo, operatorKey);
                }

                // Online status is resolved only after all sources have been merged, with one
                // resolution per table entry.
                foreach (KeyValuePair<string, VehicleStatusInformation> vehicleStatusInformationPair in vehicleStatusInformationTable)
                {
                    ApplyOnlineStatus(onlineStatusSources, vehicleStatusInformationPair.Value);
                    result.Add(vehicleStatusInformationPair.Value);
                }
            }

            return result;
        }

        /// <summary>
        /// Resolves status by VehicleNo, passing null as the second argument, and copies only
        /// IsOnline and IsActive onto the item.
        /// </summary>
        private static void ApplyOnlineStatus(OnlineStatusSources sources, VehicleStatusInformation item)
        {
            VehicleOnlineStatus status = sources.ResolveOnlineStatus(item.VehicleNo, null);
            item.IsOnline = status.IsOnline;
            item.IsActive = status.IsActive;
        }

        /// <summary>
        /// A vehicle whose Name is already in the table keeps the Id, OperatorKey and VehicleNo of
        /// the first record added and is updated again from the later one; otherwise a new entry is
        /// created. The asset type name is looked up by VehicleNo for every record.
        /// </summary>
        private void AddOrUpdateFromItem(IDictionary<string, VehicleStatusInformation> vehicleStatusTable, Vehicle item)
        {
            if (!vehicleStatusTable.TryGetValue(item.Name, out VehicleStatusInformation? vehicleStatusInformation))
            {
                vehicleStatusInformation = new VehicleStatusInformation()
                {
                    Id = item.Id,
                    OperatorKey = item.OperatorKey,
                    VehicleNo = item.VehicleNo
                };

                vehicleStatusTable.Add(item.Name, vehicleStatusInformation);
            }

            string assetTypeName = _assetTypeProvider.GetAssetTypeName(item.VehicleNo);

            vehicleStatusInformation.UpdateFrom(item, assetTypeName);
        }

        private void AddOrUpdateFromItem(IDictionary<string, VehicleStatusInformation> vehicleTable, VPNConnection vpnConnection, string operatorKey)
        {
            // The device item supplies the operator key, vehicle number and position; the name
            // built from them must equal an existing table key, ignoring case, or the connection
            // is logged and skipped.
            DeviceItem deviceItem = vpnConnection.BuildDeviceItem(operatorKey);

            string assetTypeName = _assetTypeProvider.GetAssetTypeName(deviceItem.VehicleNo);
            string vehicleName = VehicleIdBuilder.BuildVehicleName(deviceItem.OperatorKey, deviceItem.VehicleNo, assetTypeName);

            if (!vehicleTable.TryGetValue(vehicleName, out VehicleStatusInformation? vehicleStatusInformation))
            {
                _logger.LogWarning("Processing Fortigate VPN connection. Failed to find vehicle [{vehicleName}]", vehicleName);
                return;
            }

            // A device already at the same position is updated in place, so repeated connections
            // for one position don't create duplicate devices.
            ConnectedDeviceStatus? matchedConnectedDeviceStatus =
                vehicleStatusInformation.ConnectedDevices.FirstOrDefault(item => item.Position == deviceItem.Position);

            if (matchedConnectedDeviceStatus is not null)
            {
                matchedConnectedDeviceStatus.UpdateFrom(vpnConnection);
                return;
            }

            // With no device at that position, a monitor placeholder is added; for position 2 its
            // identifier is "mon-2", and the fields the connection does not supply hold fixed
            // text.
            ConnectedDeviceStatus deviceStatus =
                new ConnectedDeviceStatus()
                {
                    Id = "",
                    ProductName = "Unknown",
                    IsMonitor = true,
                    DeviceType = "mon",
                    Position = deviceItem.Position,
                    DeviceIdentifier = "mon-" + deviceItem.Position,
                    DpmSerialNo = "Unknown",
                    SerialNo = "Unknown",
                    ScreenSize = "",
                    Resolution = ""
                };

            deviceStatus.UpdateFrom(vpnConnection);

            vehicleStatusInformation.ConnectedDevices.Add(deviceStatus);
        }

        private void AddOrUpdateFromItem(IDictionary<string, VehicleStatusInformation> vehicleTable, VehiclePosition vehiclePosition, string operatorKey)
        {
            // The GTFS VehicleLabel serves as the vehicle number and is combined with the session
            // operator key to find the entry; positions for vehicles not in the table are logged
            // and ignored.
            string vehicleNo = vehiclePosition.VehicleLabel;
            string assetTypeName = _assetTypeProvider.GetAssetTypeName(vehicleNo);
            string vehicleName = VehicleIdBuilder.BuildVehicleName(operatorKey, vehicleNo, assetTypeName);

            if (!vehicleTable.TryGetValue(vehicleName, out VehicleStatusInformation? vehicleStatusInformation))
            {
                _logger.LogWarning("Processing GTFS VehiclePosition info. Failed to find vehicle [{vehicleName}]", vehicleName);
                return;
            }

            vehicleStatusInformation.UpdateFrom(vehiclePosition, _gtfsStaticStore.RoutesById);
        }

        private void AddOrUpdateFromItem(IDictionary<string, VehicleStatusInformation> vehicleTable, MTMqttHeartbeat mqttHeartbeat, string operatorKey)
        {
            string vehicleNo = mqttHeartbeat.VehicleId;
            string assetTypeName = _assetTypeProvider.GetAssetTypeName(vehicleNo);
            string vehicleName = VehicleIdBuilder.BuildVehicleName(operatorKey, vehicleNo, assetTypeName);

            // Heartbeats for vehicles not in the table are dropped without a warning, unlike the
            // other sources.
            if (!vehicleTable.TryGetValue(vehicleName, out VehicleStatusInformation? vehicleStatusInformation))
            {
                return;
            }

            vehicleStatusInformation.HasGtfsInfo = true;

            DeviceItem deviceItem = mqttHeartbeat.BuildDeviceItem(operatorKey);

            // A new device entry is appended for every heartbeat, with no check for an existing
            // device at the same position. DeviceType is the UnitTokenId text before its first
            // '-', so "mon-3" gives "mon", and DeviceIdentifier adds the direction, giving
            // "mon-3/1" for DirectionId 1. A token without '-' makes IndexOf return -1 and
            // Substring throw ArgumentOutOfRangeException.
            ConnectedDeviceStatus deviceStatus =
                new ConnectedDeviceStatus()
                {
                    Id = "",
                    ProductName = "Unknown",
                    IsMonitor = mqttHeartbeat.UnitTokenId.StartsWith("mon"),
                    DeviceType = mqttHeartbeat.UnitTokenId.Substring(0, mqttHeartbeat.UnitTokenId.IndexOf('-')),
                    Position = deviceItem.Position,
                    DeviceIdentifier = mqttHeartbeat.UnitTokenId + "/" + mqttHeartbeat.DirectionId,
                    DpmSerialNo = "Unknown",
                    SerialNo = "Unknown",
                    ScreenSize = "",
                    Resolution = ""
                };

            deviceStatus.UpdateFrom(mqttHeartbeat);

            vehicleStatusInformation.ConnectedDevices.Add(deviceStatus);
        }

        private void AddOrUpdateFromItem(IDictionary<string, VehicleStatusInformation> vehicleTable, DeviceCampaignInfo deviceCampaignInfo, string operatorKey)
        {
            // Campaign entries carry the vehicle name themselves, so it is used as the key
            // directly instead of being built from operator key and vehicle number.
            string vehicleName = deviceCampaignInfo.VehicleName;

            if (!vehicleTable.TryGetValue(vehicleName, out VehicleStatusInformation? vehicleStatusInformation))
            {
                _logger.LogWarning("Processing DeviceCampaignInfo info. Failed to find vehicle [{vehicleName}]", vehicleName);
                return;
            }

            // Only campaigns for devices named mon-1 up to mon-DeviceCount are kept: with
            // DeviceCount 3, a "mon-4" entry is dropped silently. List.Contains compares
            // case-sensitively, so "MON-1" is dropped too.
            IList<string> deviceNames = BuildDeviceNames(vehicleStatusInformation.DeviceCount);
            if (!deviceNames.Contains(deviceCampaignInfo.DeviceName))
            {
                return;
            }

            CampaignInfo campaignInfo =
                new CampaignInfo()
                {
                    DeviceName = deviceCampaignInfo.DeviceName,
                    Key = deviceCampaignInfo.CampaignKey,
                    Name = deviceCampaignInfo.CampaignName,
                    Priority = deviceCampaignInfo.CampaignPriority,
                    DeployedAt = deviceCampaignInfo.DeployedAt
                };

            vehicleStatusInformation.CampaignInfo.Add(campaignInfo);
        }

        /// <summary>
        /// Returns mon-1 to mon-N in order for N = deviceCount; a count of zero or less yields an
        /// empty list, so every campaign for that vehicle is rejected.
        /// </summary>
        private static IList<string> BuildDeviceNames(int deviceCount)
        {
            IList<string> deviceNames = new List<string>();

            for (int i = 1; i <= deviceCount; i++)
            {
                deviceNames.Add($"mon-{i}");
            }

            return deviceNames;
        }

        /// <summary>
        /// Writes debug counts of every input list before the build, and with exactly one vehicle
        /// also that vehicle's Equipment count; it reads the shared GTFS store's VehiclePositions,
        /// as GetResult does later.
        /// </summary>
        private void LogStatistics()
        {
            if (_vehicles.Count == 1)
            {
                Vehicle vehicle = _vehicles[0];
                _logger.LogDebug("VehicleStatusInfoBuildSession -> Before build : Odoo CQRS Vehicle Count       = [{odooVehicleCount}] - EquipmentCount=[{equipmentCount}]", _vehicles.Count, vehicle.Equipment.Count);
            }
            else
            {
                _logger.LogDebug("VehicleStatusInfoBuildSession -> Before build : Odoo CQRS Vehicle Count       = [{odooVehicleCount}]", _vehicles.Count);
            }

            _logger.LogDebug("VehicleStatusInfoBuildSession -> Before build : AWS CHR Connection Count      = [{awsConnectionCount}]", _awsConnections.Count);
            _logger.LogDebug("VehicleStatusInfoBuildSession -> Before build : Fortigate Connection Count    = [{fortigateConnectionCount}]", _vpnConnections.Count);
            _logger.LogDebug("VehicleStatusInfoBuildSession -> Before build : GTFS VehiclePositionCount     = [{gtfsPositionCount}]", _gtfsApiStore.VehiclePositions.Count);
            _logger.LogDebug("VehicleStatusInfoBuildSession -> Before build : Mqtt Heartbeat Count          = [{mqttHeartBeatCount}]", _mqttHeartbeats.Count);
            _logger.LogDebug("VehicleStatusInfoBuildSession -> Before build : DeviceCampaign Count          = [{deviceCampaignCount}]", _deviceCampaigns.Count);
        }
    }
}
