/*
 * Keeps an in-memory list of per-vehicle, per-device health records in _data, fed from MQTT
 * heartbeat messages, NDOV state lists, SSH checks on each vehicle's R5 address, SSH checks of the
 * WiFi portal on the R1 address, and a TCP ping of the gateway. RunSaveCacheAsync copies _data
 * into the cache under one key and writes it to a JSON file. RunBuildDashboardAsync reads that
 * cached copy, derives OK, OFFLINE, NA or ALERT per component from last-update times, a configured
 * threshold and product counts from the system configuration, rolls these into SYSTEM_OK and
 * publishes the list over SignalR. RefetchConfigDataIntervalAsync has to run first, because
 * heartbeat, SSH, WiFi, gateway and dashboard runs only work on vehicles from the list it loads.
 * RunBuildPropertiesAsync separately asks each monitor for loader_json over MQTT and saves the
 * stored replies as product properties.
 */
using Prireto.Common.Abstractions.Caching;
using Prireto.Common.Core;
using Prireto.Common.Core.Configuration;
using Prireto.Common.Network.Enumerations;
using Prireto.Common.Network.Utils;
using Prireto.Infrastructure.SignalR.Server.Hubs;
using Prireto.Infrastructure.SignalR.Server.Interface;
using Prireto.Integration.MQTT;
using Prireto.Integration.MQTT.DataAccess.Domain;
using Prireto.Integration.MQTT.DataAccess.PostgreSQL.AppCode;
using Prireto.Integration.MQTT.DataAccess.PostgreSQL.Interfaces;
using Prireto.Integration.MQTT.Domain;
using Prireto.Integration.MQTT.Interfaces;
using Prireto.Integration.MQTT.Services.API.Interfaces;
using Prireto.Integration.NDOV.Services.API.Interface;
using Prireto.Integration.OpenWRT.Interfaces;
using Prireto.Integration.OpenWRT.Services;
using Prireto.Evnolia.Domain.Asset;
using Prireto.Evnolia.Domain.Enumerations;
using Prireto.Evnolia.Services.API.Domain;
using Prireto.Evnolia.Services.API.Domain.Asset;
using Prireto.Evnolia.Services.API.Domain.Maintenance;
using Prireto.Evnolia.Services.API.Interfaces;
using Prireto.Evnolia.Services.API.Interfaces.Vehicle;
using Microsoft.Extensions.Logging;
using Renci.SshNet;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Prireto.Evnolia.Services.API.Services
{
    /// <summary>
    /// All collected state lives in instance fields, so data gathered by one entry point is seen by
    /// another only when both run on the same instance.
    /// </summary>
    public class MaintenanceDashboardServices : IMaintenanceDashboardServices
    {
        private readonly IServiceProvider _serviceProvider;
        private readonly IMaintenanceDashboardSettingsProvider _settingsProvider;
        private readonly IVehicleServices _vehicleServices;
        private readonly IOpenWRTSSHServiceClient _openWRTSSHServiceClient;
        private readonly IMqttClientSettingsProvider _mqttClientSettingsProvider;
        private readonly IMqttApiServices _mqttApiServices;
        private readonly IMqttDataContextFactory _mqttDataContextFactory;
        private readonly INdovStateApiServices _ndovStateServices;
        private readonly ISystemConfigurationServices _systemConfigurationServices;
        private readonly ICacheService _cacheService;
        private readonly IDeviceFilterService _deviceFilterService;
        private readonly IProductServices _productServices;
        private readonly IEventPublishingServices<MqttSignalRHub> _eventPublishingServices;
        private readonly ILogger<MaintenanceDashboardServices> _logger;
        /// <summary>
        /// Filled by RefetchConfigDataIntervalAsync and null before that; while null, the dashboard
        /// finds no configuration row and every product count is 0.
        /// </summary>
        private SystemConfigurationTable? _systemConfigurations { get; set; }
        /// <summary>
        /// Static, so one lock object is shared by every instance; it is taken around each Add to
        /// _data in this class, while lookups and field updates on records already in the list
        /// happen outside it.
        /// </summary>
        private static readonly object _dataLock = new object();
        /// <summary>
        /// Master list of health records, each holding a vehicle id, a device name, a status
        /// string, an optional XStatus hex string and the time the device was last seen alive.
        /// Writers look a record up by vehicle id and case-insensitive name and add one when none
        /// is found.
        /// </summary>
        private List<MaintenanceData> _data = new List<MaintenanceData>();
        /// <summary>
        /// Result of the last dashboard build, replaced as a whole on each build and returned as it
        /// stands by GenerateDashboardDataAsync; empty until the first build succeeds.
        /// </summary>
        private List<MaintenanceDashboard> _dashboardData = new List<MaintenanceDashboard>();
        /// <summary>
        /// Vehicles from the last refetch; the source for the device filter and for mapping an IP
        /// address back to its vehicle.
        /// </summary>
        private List<Vehicle> _vehicles = new List<Vehicle>();
        /// <summary>
        /// Single cache key under which UpdateCacheData stores the snapshot of _data and
        /// GetCachedData reads it back.
        /// </summary>
        private string CacheKey = "MaintenanceDashboardData";

        #region Constants

        // Status constants
        private const string OK = "OK";
        /// <summary>
        /// Used both as a status value and as the device name of the record written by
        /// RunUpdateNDOVAsync; the dashboard looks it up lowercased as "ndov".
        /// </summary>
        private const string NDOV = "NDOV";
        /// <summary>
        /// OFFLINE marks a device whose record exists but whose last update is older than the
        /// threshold; NA marks missing data or a failed check.
        /// </summary>
        private const string OFFLINE = "OFFLINE";
        /// <summary>
        /// ALERT is only produced by combining several results, such as a monitor and its MCU, or
        /// the TFT, CCTV and SYSTEM_OK roll-ups.
        /// </summary>
        private const string ALERT = "ALERT";
        private const string NA = "NA";
        // Device names
        private const string R5_SSD_256G = "R5_SSD_256G";
        /// <summary>
        /// The camera names key the SSH command table in collectDataFromSSHAsync and, lowercased,
        /// the status lookup of the dashboard; BuildCommonData parses the number after "camera_" to
        /// compare it with the configured camera count.
        /// </summary>
        private const string CAM_1 = "CAMERA_1";
        private const string CAM_2 = "CAMERA_2";
        private const string CAM_3 = "CAMERA_3";
        private const string CAM_4 = "CAMERA_4";
        private const string CAM_5 = "CAMERA_5";
        private const string CAM_6 = "CAMERA_6";
        private const string CAM_7 = "CAMERA_7";
        /// <summary>
        /// WIFI and GATEWAY are the record names written by collectWiFiDataAsync and
        /// collectGatewayDataAsync.
        /// </summary>
        private const string WIFI = "WIFI";
        private const string GATEWAY = "GATEWAY";

        // SignalR hub key
        private const string BROADCAST_DASHBOARD_DATA_KEY = "ReceiveMaintenanceDashboardData";

        // Configuration variables
        private int WAITING_THRESHOLD = 0;
        /// <summary>
        /// Fixed file name inside the configured Application WorkingDirectory; written by
        /// SaveBackupData on every cache save and read by LoadBackupData.
        /// </summary>
        private readonly string _backupFilePath; // Path to backup file

        #endregion

        public MaintenanceDashboardServices(
            IVehicleServices vehicleServices,
            IVehicleInfoSettingsProvider vehicleInfoSettingsProvider,
            IOpenWRTSSHServiceClient openWRTSSHServiceClient,
            INdovStateApiServices ndovStateServices,
            IMqttClientSettingsProvider mqttClientSettingsProvider,
            IMqttApiServices mqttApiServices,
            IMqttDataContextFactory mqttDataContextFactory,
            ISystemConfigurationServices systemConfigurationServices,
            ICacheService cacheService,
            IDeviceFilterService deviceFilterService,
            IServiceProvider serviceProvider,
            IMaintenanceDashboardSettingsProvider settingsProvider,
            IEventPublishingServices<MqttSignalRHub> eventPublishingServices,
            IProductServices productServices,
            ILoggerFactory loggerFactory
        )
        {
            _serviceProvider = serviceProvider;
            _settingsProvider = settingsProvider;
            // Read once here, so a later change to SSHWaitingThreshold reaches BuildCommonData,
            // which reads the settings on each build, but not the monitor checks, which use this
            // field.
            WAITING_THRESHOLD = settingsProvider.Get().SSHWaitingThreshold;
            _backupFilePath = Path.Combine(ConfigurationHelper.GetStringValue("Application", "WorkingDirectory"), "maintenance-dashboard.json");
            _vehicleServices = vehicleServices;
            _openWRTSSHServiceClient = openWRTSSHServiceClient;
            _mqttClientSettingsProvider = mqttClientSettingsProvider;
            _mqttApiServices = mqttApiServices;
            _mqttDataContextFactory = mqttDataContextFactory;
            _cacheService = cacheService;
            _ndovStateServices = ndovStateServices;
            _systemConfigurationServices = systemConfigurationServices;
            _eventPublishingServices = eventPublishingServices;
            _deviceFilterService = deviceFilterService;
            _productServices = productServices;
            _logger = loggerFactory.CreateLogger<MaintenanceDashboardServices>();
        }

        /// <summary>
        /// Hands the same message to both handlers; each handler ignores a message whose topic
        /// lacks its own heartbeat path segment.
        /// </summary>
        public async Task UpdateDashboardAsync(MTMqttMessage? jobData)
        {
            await GetR5DataAsync(jobData);
            await GetR1DataAsync(jobData);
        }

        /// <summary>
        /// Returns the last built list without rebuilding it; the caller gets the same list object
        /// the service holds.
        /// </summary>
        public async Task<Response<IEnumerable<MaintenanceDashboard>>> GenerateDashboardDataAsync()
        {
            return await Task.FromResult(Response<IEnumerable<MaintenanceDashboard>>.Success(_dashboardData));
        }

        /// <summary>
        /// Reloads the vehicle list and the system configuration table. If the vehicle load throws,
        /// both fields keep their old values; if only the configuration load throws, the new
        /// vehicles are kept alongside the old configuration.
        /// </summary>
        public async Task RefetchConfigDataIntervalAsync()
        {
            try
            {
                var vehicleResponse = await _vehicleServices.LoadVehiclesAsync(true);
                // A null response or value empties the list, which in turn empties every filtered
                // vehicle set downstream.
                _vehicles = vehicleResponse?.Value?.ToList() ?? new List<Vehicle>();
                var systemConfigResps = await _systemConfigurationServices.LoadSystemConfigurationsTableAsync();
                // A null value here clears the configuration, so later dashboards count zero
                // cameras and TFTs.
                _systemConfigurations = systemConfigResps.Value;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error MaintenanceDashboardServices.RefetchConfigDataIntervalAsync {exceptionMessage}", ex.Message);
            }
        }
        /// <summary>
        /// Records the heartbeats of one MQTT message. The message is dropped when it is null, when
        /// its VehicleId is not among the filtered vehicles, when its payload has no
        /// SubdeviceHeartbeats, or when its topic does not contain the given segment, ignoring
        /// case. Each subdevice then gets a new record with Status OK, its XStatus and the current
        /// time, or, if a record for that vehicle and name exists, only a fresh LastUpdate.
        /// Malformed JSON throws and ends up in the catch, which logs it.
        /// </summary>
        private async Task ProcessDataAsync(MTMqttMessage? jobData, string topic)
        {
            try
            {
                if (jobData == null) return;
                var filterDeviceData = await GetDeviceFilterSettingsAsync();
                // Vehicle numbers are compared as strings against the message's VehicleId.
                if (!filterDeviceData.Any(x => x.VehicleNo.ToString() == jobData.VehicleId))
                {
                    return; // Skips the entire method if the vehicle isn't found
                }

                var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                // Case-insensitive property matching lets the payload use any casing of the
                // property names.
                var payloadJson = JsonSerializer.Deserialize<HeartbeatStatusPayloadJson>(jobData.PayloadJson, options);

                // The topic is checked after deserialising, so a payload from another topic is
                // still parsed before it is dropped.
                if (payloadJson?.SubdeviceHeartbeats == null || !jobData.Topic.Contains(topic, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                // The loop runs on the thread pool; the await keeps this method from returning
                // before every subdevice is recorded.
                await Task.Run(() =>
                {
                    foreach (var item in payloadJson.SubdeviceHeartbeats)
                    {
                        // The search walks a copy made by ToList rather than _data itself.
                        var existingData = _data
                            .ToList()
                            .AsEnumerable()
                            .FirstOrDefault(x => x.Name != null && x.VehicleId == jobData.VehicleId && x.Name.Equals(item.Name, StringComparison.OrdinalIgnoreCase));

                        // A new record starts as OK; for the common dashboard entries only
                        // LastUpdate decides the shown status.
                        if (existingData == null)
                        {
                            lock (_dataLock)
                            {
                                _data.Add(new MaintenanceData
                                {
                                    VehicleId = jobData.VehicleId,
                                    Name = item.Name,
                                    Status = OK,
                                    XStatus = item.Xstatus,
                                    LastUpdate = DateTime.UtcNow
                                });
                            }
                        }
                        else
                        {
                            // An existing record keeps its Status and XStatus; only its last-seen
                            // time moves forward.
                            existingData.LastUpdate = DateTime.UtcNow;
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                // Errors go to the console as well as to the logger.
                Console.WriteLine("Error MaintenanceDashboardServices.ProcessDataAsync: " + ex.Message);
                _logger.LogError(ex, "Error MaintenanceDashboardServices.ProcessDataAsync {exceptionMessage}", ex.Message);
            }
        }

        /// <summary>
        /// Builds one dashboard per filtered vehicle from the cached copy of _data, so records
        /// changed after the last RunSaveCacheAsync are not seen until the next save. Each
        /// component status comes from local helpers that compare last-update times with the
        /// threshold and use product counts from the vehicle's configuration row. The results then
        /// get a SYSTEM_OK roll-up and are broadcast over SignalR. Any exception is logged, and the
        /// previous dashboards stay in place without a broadcast.
        /// </summary>
        public async Task RunBuildDashboardAsync()
        {
            try
            {
                // Invoke Dashboard
                var filterDeviceData = await GetDeviceFilterSettingsAsync();
                // Vehicles that share a VehicleNo fold into one group, and the dashboard takes its
                // identity fields and ConfigId from the group's first entry.
                var vehicles = filterDeviceData
                                    ?.GroupBy(x => x.VehicleNo)
                                    .Where(group => group.Any());

                // Settings are read once per build, so every vehicle in this run uses the same
                // threshold.
                var settings = _settingsProvider.Get();

                // Maps each product type id from the configuration's sub-columns to its kind. A
                // duplicate id throws from ToDictionary and aborts the build; with no
                // configuration loaded the map is null and all product counts are 0.
                var kindByProductTypeId = _systemConfigurations?.Columns?
                                            .SelectMany(column => column.SubColumns)
                                            .ToDictionary(productType => productType.Id, productType => ProductTypeClassifier.Classify(productType));

                // Each group yields one task; the tasks are collected with ToList and awaited
                // together below.
                var dashboardTasks = vehicles?
                    .Select(async vehicle =>
                    {
                        // Cached records for this vehicle keyed by lowercased name, for example
                        // "camera_1" or "mon-2- mcu". Two records whose names differ only by case
                        // throw here and abort the whole build.
                        var statusDict = GetCachedData()
                            .Where(x => x.VehicleId.Equals(vehicle.Key.ToString(), StringComparison.OrdinalIgnoreCase))
                            .ToDictionary(
                                x => x.Name.ToLowerInvariant(),
                                x => new { Status = x.Status, LastUpdate = x.LastUpdate, XStatus = x.XStatus }
                            );

                        // The configuration row whose Id matches the group's ConfigId; null when
                        // there is no such row or no table.
                        var config = _systemConfigurations?.Data?.FirstOrDefault(x => x.Id == vehicle?.FirstOrDefault()?.ConfigId);

                        // One reference time per vehicle, so every check in this dashboard
                        // measures age against the same instant.
                        var now = DateTime.UtcNow;
                        // For a configuration whose products are {A: 2, B: 3}, with A classified
                        // as Camera and B as TFT, totalCamera is 2 and totalTFT is 3.
                        var totalCamera = CountProductsByKinds(SystemProductKind.Camera);
                        var totalTFT = CountProductsByKinds(SystemProductKind.TFT);
                        // The key strings must match heartbeat subdevice names once lowercased.
                        // The four MONITOR_TFT entries are always built, while the TFT and CCTV
                        // roll-ups only cover as many units as the configuration counts.
                        var dashboard = new MaintenanceDashboard
                        {
                            VehicleId = vehicle.FirstOrDefault()?.VehicleNo.ToString(),
                            FleetId = vehicle.FirstOrDefault()?.FleetId.ToString(),
                            Type = vehicle.FirstOrDefault()?.Type,
                            Concession = vehicle.FirstOrDefault()?.Concession,
                            Config = vehicle.FirstOrDefault()?.ConfigId.ToString(),
                            R1_RACK_ID1 = new CommonData(),
                            R1_VCG_B8B = BuildCommonData("vcg-2-0- mcu"),

                            R5_RACK_ID2 = new CommonData(),
                            R5_SYS8_G3A = BuildCommonData("sys-1-1- mcu"),
                            R5_POE8_E4A = BuildCommonData("poe-1-3- mcu"),
                            R5_CPU_C9A = BuildCommonData("cpu-1-4- mcu"),
                            R5_VCG_B8C = BuildCommonData("vcg-1-5- mcu"),
                            R5_SSD_256G = BuildStatusData(R5_SSD_256G.ToLower()),
                            MONITOR_TFT1 = BuildMonitorTFTData("1"),
                            MONITOR_TFT2 = BuildMonitorTFTData("2"),
                            MONITOR_TFT3 = BuildMonitorTFTData("3"),
                            MONITOR_TFT4 = BuildMonitorTFTData("4"),
                            CAMERA_1 = BuildCommonData(CAM_1.ToLower()),
                            CAMERA_2 = BuildCommonData(CAM_2.ToLower()),
                            CAMERA_3 = BuildCommonData(CAM_3.ToLower()),
                            CAMERA_4 = BuildCommonData(CAM_4.ToLower()),
                            CAMERA_5 = BuildCommonData(CAM_5.ToLower()),
                            CAMERA_6 = BuildCommonData(CAM_6.ToLower()),
                            CAMERA_7 = BuildCommonData(CAM_7.ToLower()),
                            NDOV = BuildCommonData(NDOV.ToLower()),
                            TFT = BuildTftData(),
                            CCTV = BuildCctvData(),
                            WIFI = BuildCommonData(WIFI.ToLower()),
                            GATEWAY = BuildCommonData(GATEWAY.ToLower())
                        };

                        return dashboard;

                        // Time-based status for one key. With no record the status is NA; with a
                        // record it is OK when LastUpdate is no older than the threshold, else
                        // OFFLINE, or NA when LastUpdate is null. For example, with a 60-second
                        // threshold and now at 12:00:00, a last update at 11:59:30 gives OK and
                        // one at 11:58:00 gives OFFLINE. The bound is inclusive here, while the
                        // monitor checks below use strict comparisons.
                        CommonData BuildCommonData(string key)
                        {
                            var messages = new List<string>();
                            string status = NA;

                            // Check Status
                            if (statusDict.TryGetValue(key, out var data) &&
                                statusDict.Any(x => x.Key.Equals(key, StringComparison.OrdinalIgnoreCase)))
                            {
                                // Taken from the settings read at the start of this build, not
                                // from WAITING_THRESHOLD.
                                int waitingThreshold = settings.SSHWaitingThreshold;
                                if (data.LastUpdate >= now.AddSeconds(-waitingThreshold))
                                {
                                    status = OK;
                                }
                                else
                                {
                                    // A record with no last-seen time counts as never seen and
                                    // stays NA.
                                    status = data.LastUpdate != null ? OFFLINE : NA;
                                }
                            }

                            // Handle Camera Exception
                            if (status == NA && key.Contains("camera_", StringComparison.OrdinalIgnoreCase))
                            {
                                // For "camera_3" this leaves "3"; a key with a non-numeric rest
                                // would throw in the conversion below and abort the build.
                                string numberString = key.Replace("camera_", string.Empty); //extract number from camera_x
                                int cameraNumber = Convert.ToInt32(numberString);

                                // A camera with no data that lies within the configured count is
                                // expected to exist, so it is shown OFFLINE; beyond the count it
                                // stays NA. With totalCamera 4, camera_2 without data gives
                                // OFFLINE and camera_5 gives NA.
                                if (cameraNumber <= totalCamera)
                                {
                                    status = OFFLINE;
                                }

                                // Inside this block the status is NA or OFFLINE, so a message such
                                // as "CAM-2 OFFLINE" or "CAM-5 NA" is always added; a camera that
                                // was seen and went stale gets no message.
                                if (status != OK)
                                {
                                    messages.Add("CAM-" + numberString + " " + status);
                                }
                            }

                            return new CommonData
                            {
                                Status = status,
                                Messages = messages
                            };
                        }

                        // Passes the stored Status through instead of judging by time; used for
                        // the SSD, whose status is written by the SSH check. A record with a null
                        // Status shows NA.
                        CommonData BuildStatusData(string key)
                        {
                            string status = NA;

                            if (statusDict.TryGetValue(key, out var data) &&
                                statusDict.Any(x => x.Key == key))
                            {
                                status = data.Status ?? NA;
                            }

                            return new CommonData
                            {
                                Status = status,
                                Messages = new List<string>()
                            };
                        }

                        // Adds up the quantities of the configuration's products whose type id
                        // maps to one of the given kinds; 0 when there is no configuration row or
                        // no type map.
                        int CountProductsByKinds(params SystemProductKind[] kinds)
                        {
                            return (config?.Products
                                        .Where(product => kindByProductTypeId != null
                                            && kindByProductTypeId.TryGetValue(product.Key, out var kind)
                                            && kinds.Contains(kind))
                                        .Sum(product => product.Value)) ?? 0;
                        }

                        // TFT AND MCU Monitor TFT/LCD
                        CommonData BuildTftData()
                        {
                            // Rolls up monitors 1 to totalTFT: any monitor that is not OK makes
                            // the result ALERT, and all of them being OFFLINE makes it OFFLINE.
                            // With two TFTs, one OK and one OFFLINE, the result is ALERT and
                            // carries the second monitor's messages. With zero TFTs the loop does
                            // not run and the result is OK with no messages.
                            string status = OK;
                            var messageResult = new List<string>();
                            // The all-offline flag starts true only when at least one TFT is
                            // configured, so zero TFTs can never come out OFFLINE.
                            bool isAllOffline = totalTFT > 0;
                            for (int i = 1; i <= totalTFT; i++)
                            {
                                var commonData = BuildMonitorTFTData(i.ToString());
                                if (commonData.Messages?.Count > 0)
                                {
                                    messageResult.AddRange(commonData.Messages);
                                }

                                // Any monitor that is not OFFLINE, including NA or ALERT, rules
                                // out the all-offline case.
                                if (!commonData.Status.Equals(OFFLINE, StringComparison.OrdinalIgnoreCase))
                                {
                                    isAllOffline = false;
                                }

                                if (commonData.Status != OK)
                                {
                                    status = ALERT;
                                }
                            }

                            if (isAllOffline)
                            {
                                status = OFFLINE;
                            }

                            return new CommonData
                            {
                                Status = status,
                                Messages = messageResult
                            };

                        }

                        // CAM-X AND MCU VCG CC
                        CommonData BuildCctvData()
                        {
                            // Same roll-up for cameras 1 to totalCamera, built with
                            // BuildCommonData. With totalCamera 3 and no camera data at all, each
                            // camera is OFFLINE, so CCTV is OFFLINE with messages CAM-1 to CAM-3
                            // OFFLINE.
                            string status = OK;
                            var messageResult = new List<string>();
                            bool isAllOffline = totalCamera > 0;
                            for (int i = 1; i <= totalCamera; i++)
                            {
                                // Lowercased to match the keys of statusDict.
                                CommonData? commonData = BuildCommonData($"CAMERA_{i}".ToLower());

                                if (commonData.Messages?.Count > 0)
                                {
                                    messageResult.AddRange(commonData.Messages);
                                }

                                if (commonData.Status != OFFLINE)
                                {
                                    isAllOffline = false;
                                }

                                if (commonData.Status != OK)
                                {
                                    status = ALERT;
                                }
                            }

                            if (isAllOffline)
                            {
                                status = OFFLINE;
                            }

                            return new CommonData
                            {
                                Status = status,
                                Messages = messageResult
                            };
                        }

                        // MON-X AND MCU MONITOR TFT/LCD (start)
                        CommonData BuildMonitorTFTData(string monitorNumber)
                        {
                            // For monitor "2" the keys are "mon-2" for the screen and "mon-2- mcu"
                            // for its controller.
                            string keyMonitor = "mon-" + monitorNumber;
                            string keyMCU = "mon-" + monitorNumber + "- mcu";

                            // Uses the threshold captured in the constructor.
                            var threshold = now.AddSeconds(-WAITING_THRESHOLD);

                            var messages = new List<string>();
                            string tftStatus = CheckTFTStatus(keyMonitor, threshold, messages);
                            statusDict.TryGetValue(keyMCU, out var statusData);
                            // Parses the MCU record's XStatus hex string and takes the
                            // DeviceStatuses entry at this fixed position; a missing record or a
                            // parse that returns null gives NotAvailable.
                            var xStatus = XStatusParser.FromHexString(statusData?.XStatus ?? string.Empty)?.DeviceStatuses[9] ?? DeviceStatusType.NotAvailable;
                            // Both checks run every time, so the messages list can collect a note
                            // from each.
                            string mcuStatus = CheckMCUNDOVStatus(keyMCU, xStatus, threshold, messages);
                            string status;

                            // Equal results pass through, both OK, both OFFLINE or both NA, and
                            // any mix gives ALERT; for example TFT OK with MCU OFFLINE gives
                            // ALERT.
                            switch (tftStatus)
                            {
                                case OK when mcuStatus == OK:
                                    status = OK;
                                    break;
                                case OFFLINE when mcuStatus == OFFLINE:
                                    status = OFFLINE;
                                    break;
                                case NA when mcuStatus == NA:
                                    status = NA;
                                    break;
                                default:
                                    status = ALERT;
                                    break;
                            }

                            return new CommonData
                            {
                                Status = status,
                                Messages = messages
                            };
                        }

                        // OK only when the screen was seen strictly after the threshold, so a last
                        // update exactly at the threshold counts as OFFLINE. The message forms are
                        // "mon-1 offline " with a trailing space, or "mon-1 not available".
                        string CheckTFTStatus(string keyMonitor, DateTime threshold, List<string> messages)
                        {
                            if (statusDict.TryGetValue(keyMonitor, out var dataTFT) &&
                                statusDict.Any(x => x.Key == keyMonitor))
                            {
                                if (dataTFT.LastUpdate > threshold)
                                {
                                    return OK;
                                }
                                else
                                {
                                    messages.Add($"{keyMonitor} {OFFLINE.ToLower()} ");
                                    return OFFLINE;
                                }
                            }

                            messages.Add($"{keyMonitor} not available");
                            return NA;
                        }

                        // Checks in order: no record gives NA, a last update at or before the
                        // threshold gives OFFLINE, and otherwise the parsed XStatus decides. Ok
                        // and any unlisted value give OK; Alarm, Warning, NotAvailable and Error
                        // give ALERT with a matching message. A fresh MCU record whose XStatus
                        // cannot be parsed therefore shows ALERT with "mon-1- mcu not available".
                        string CheckMCUNDOVStatus(string keyMonitor, DeviceStatusType xStatus, DateTime threshold, List<string> messages)
                        {
                            if (!statusDict.TryGetValue(keyMonitor, out var dataMCU) ||
                                !statusDict.Any(x => x.Key == keyMonitor))
                            {
                                messages.Add($"{keyMonitor} not available");
                                return NA;
                            }

                            if (dataMCU.LastUpdate <= threshold)
                            {
                                messages.Add($"{keyMonitor} {OFFLINE.ToLower()}");
                                return OFFLINE;
                            }

                            switch (xStatus)
                            {
                                case DeviceStatusType.Ok:
                                    return OK;
                                case DeviceStatusType.Alarm:
                                    return GetStatusWithMessage(ALERT, messages, keyMonitor, "alarm");
                                case DeviceStatusType.Warning:
                                    return GetStatusWithMessage(ALERT, messages, keyMonitor, "warning");
                                case DeviceStatusType.NotAvailable:
                                    return GetStatusWithMessage(ALERT, messages, keyMonitor, "not available");
                                case DeviceStatusType.Error:
                                    return GetStatusWithMessage(ALERT, messages, keyMonitor, "error");
                                default:
                                    return OK;
                            }
                        }

                        // Adds "<key> <message>" to the list and returns the given status, keeping
                        // each ALERT case to one line.
                        static string GetStatusWithMessage(string status, List<string> messages, string keyMonitor, string message)
                        {
                            messages.Add($"{keyMonitor} {message}");
                            return status;
                        }
                        // MON-X AND MCU MONITOR TFT/LCD (end)
                    })
                    .ToList() ?? new List<Task<MaintenanceDashboard>>();

                // Results come back in the same order as the vehicle groups.
                var dashboards = await Task.WhenAll(dashboardTasks);
                // The new list replaces the old one only after every vehicle has built, so a
                // failure above leaves the previous dashboards in place.
                _dashboardData = dashboards.ToList();

                // Well done flag
                foreach (var item in _dashboardData)
                {
                    // Components counted in SYSTEM_OK; single cameras and monitors are not listed
                    // and count only through the CCTV and TFT roll-ups.
                    var children = new List<Func<MaintenanceDashboard, CommonData>>
                    {
                        item => item?.R1_RACK_ID1,
                        item => item?.R5_RACK_ID2,
                        item => item?.R1_VCG_B8B,
                        item => item?.R5_SYS8_G3A,
                        item => item?.R5_POE8_E4A,
                        item => item?.R5_CPU_C9A,
                        item => item?.R5_VCG_B8C,
                        item => item?.R5_SSD_256G,
                        item => item?.NDOV,
                        item => item?.TFT,
                        item => item?.CCTV,
                        item => item?.WIFI,
                        item => item?.GATEWAY
                    };
                    // Starts OK, and any listed component that is not OK, or is null, switches it
                    // to ALERT and adds its messages. With NDOV OFFLINE, which carries no
                    // messages, and CCTV ALERT carrying "CAM-2 OFFLINE", SYSTEM_OK is ALERT with
                    // the single message "CAM-2 OFFLINE".
                    CommonData isGood = new CommonData { Status = OK, Messages = new List<string>() };
                    foreach (var child in children)
                    {
                        var childValue = child(item);
                        if (childValue?.Status != OK)
                        {
                            isGood.Status = ALERT;
                            isGood.Messages.AddRange(childValue?.Messages ?? new List<string>());
                        }
                    }
                    item.SYSTEM_OK = isGood;
                }

                // Send to SignalR
                await SendMessageToSignalR(BROADCAST_DASHBOARD_DATA_KEY, _dashboardData);
            }
            catch (Exception ex)
            {
                // The error is logged and nothing is broadcast for this run.
                _logger.LogError(ex, "Error MaintenanceDashboardServices.RunBuildDashboardAsync {exceptionMessage}", ex.Message);
            }
        }

        /// <summary>
        /// Runs the R5 SSH device checks for the filtered vehicles; those checks skip any vehicle
        /// whose GATEWAY record is not OK, so gateway checks must already have succeeded for it.
        /// </summary>
        public async Task RunCheckSSHAsync()
        {
            // Getting IpAddresses
            var filterDeviceData = await GetDeviceFilterSettingsAsync();
            var ipAddresses = filterDeviceData.Select(v => v.R5IPAddress);

            await RunDeviceQueueAsync(ipAddresses, collectDataFromSSHAsync, "RunCheckSSHAsync");
        }

        /// <summary>
        /// WiFi portal checks use the vehicles' R1 addresses rather than the R5 ones.
        /// </summary>
        public async Task RunCheckWiFiAsync()
        {
            // Getting IpAddresses
            var filterDeviceData = await GetDeviceFilterSettingsAsync();
            var ipAddresses = filterDeviceData.Select(v => v.R1IPAddress);

            await RunDeviceQueueAsync(ipAddresses, collectWiFiDataAsync, "RunCheckWiFiAsync");
        }

        /// <summary>
        /// Gateway pings go to the same R5 addresses as the SSH checks, and their results gate
        /// those checks.
        /// </summary>
        public async Task RunCheckGatewayAsync()
        {
            // Getting IpAddresses
            var filterDeviceData = await GetDeviceFilterSettingsAsync();
            var ipAddresses = filterDeviceData.Select(v => v.R5IPAddress);

            await RunDeviceQueueAsync(ipAddresses, collectGatewayDataAsync, "RunCheckGatewayAsync");
        }
        /// <summary>
        /// Starts one task per distinct address. A semaphore sized by ExecuteThreshold limits how
        /// many actions run at once, so with 10 addresses and a limit of 3, at most 3 checks are in
        /// flight. The setting must be at least 1: with 0, no task gets past WaitAsync and the call
        /// never returns. The method returns only after every action and its trailing delay have
        /// finished.
        /// </summary>
        private async Task RunDeviceQueueAsync(IEnumerable<string> ipAddresses, Func<string, Task> action, string logContext)
        {
            var settings = _settingsProvider.Get();

            var semaphore = new SemaphoreSlim(settings.ExecuteThreshold);
            // Duplicate addresses are removed first, so a shared address is checked once per run.
            var queue = new Queue<string>(ipAddresses.Distinct());
            var tasks = new List<Task>();

            while (queue.Count > 0)
            {
                var ip = queue.Dequeue();

                tasks.Add(Task.Run(async () =>
                {
                    await semaphore.WaitAsync();
                    try
                    {
                        await action(ip);
                    }
                    catch (Exception ex)
                    {
                        // A failure on one address is logged under the caller's name and does not
                        // stop the others.
                        _logger.LogError(ex, "Error MaintenanceDashboardServices.{logContext} {exceptionMessage}", logContext, ex.Message);
                    }
                    finally
                    {
                        semaphore.Release();
                    }

                    // The pause comes after the slot is released, so it keeps this task running
                    // without blocking the next check.
                    await Task.Delay(TimeSpan.FromSeconds(settings.SSHInterval));
                }));
            }

            await Task.WhenAll(tasks);
        }

        /// <summary>
        /// Saving the cache is what makes the latest _data visible to the dashboard build, which
        /// reads only the cached copy.
        /// </summary>
        public async Task RunSaveCacheAsync()
        {
            await Task.Run(() => UpdateCacheData());
        }

        /// <summary>
        /// Writes one NDOV record per vehicle in the state list: State "END" gives OFFLINE, a null
        /// or empty State gives NA, and any other value gives OK; every listed vehicle gets a fresh
        /// LastUpdate.
        /// </summary>
        public async Task RunUpdateNDOVAsync()
        {
            try
            {
                var ndovStates = await _ndovStateServices.LoadNdovStateListAsync();
                // A null or empty list leaves all NDOV records as they are.
                if (ndovStates?.Value == null || !ndovStates.Value.Any())
                {
                    return;
                }

                // Each state is handled in turn inside its own lambda; WhenAll below waits for all
                // of them.
                var tasks = ndovStates.Value.Select(async item =>
                {
                    var existingData = _data
                        .AsEnumerable()
                        .FirstOrDefault(x => x.Name != null && x.VehicleId == item.VehicleNo.ToString() && x.Name.Equals(NDOV, StringComparison.OrdinalIgnoreCase));

                    string status = string.Equals(item.State, "END", StringComparison.OrdinalIgnoreCase) ? OFFLINE :
                                    string.IsNullOrEmpty(item.State) ? NA : OK;

                    if (existingData == null)
                    {
                        lock (_dataLock)
                        {
                            existingData = new MaintenanceData
                            {
                                VehicleId = item.VehicleNo.ToString(),
                                Name = NDOV,
                                Status = status,
                                LastUpdate = DateTime.UtcNow
                            };
                            _data.Add(existingData);
                        }
                    }
                    else
                    {
                        // An existing record gets both its status and its time updated, unlike the
                        // heartbeat path, which only moves the time.
                        existingData.Status = status;
                        existingData.LastUpdate = DateTime.UtcNow;
                    }
                });

                await Task.WhenAll(tasks);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error MaintenanceDashboardServices.RunUpdateNDOVAsync {exceptionMessage}", ex.Message);
            }
        }

        /// <summary>
        /// Publishes loader_json requests, then saves whatever replies are stored; an empty id
        /// covers every loaded vehicle. Failures are logged and returned as an error response
        /// carrying the exception message.
        /// </summary>
        public async Task<Response<bool>> RunBuildPropertiesAsync(string id = "")
        {
            try
            {
                // Requests go out one vehicle and one monitor at a time; collection starts only
                // after all of them have been sent.
                await PublishRequestCommand(id);
                await CollectLoaderResponses(id);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error MaintenanceDashboardServices.RunBuildPropertiesAsync {exceptionMessage}", ex.Message);
                return Response<bool>.Error(ex.Message);
            }

            return Response<bool>.Success(true);
        }

        /// <summary>
        /// Loads every stored MQTT message whose topic contains "loader_json", oldest first,
        /// optionally narrowed to one VehicleId, and saves each as a product property in that
        /// order. All matching messages are read into memory before the id filter is applied.
        /// </summary>
        private async Task CollectLoaderResponses(string id = "")
        {
            var context = _mqttDataContextFactory.Create();

            var data = context.MqttMessages
                            .Where(x => x.Topic.Contains("loader_json"))
                            .OrderBy(x => x.CreateDate)
                            .ToList();


            // With an id given, only that vehicle's messages are kept; the filter is skipped when
            // nothing was loaded.
            if (!string.IsNullOrEmpty(id) && data.Count > 0)
            {
                data = data.Where(x => x.VehicleId.Equals(id.ToString())).ToList();
            }

            // Saves run one after another, so a later message for the same product is saved after
            // an earlier one.
            foreach (var item in data)
            {
                var message = item.ToMTMqttMessage();
                await _productServices.SaveProductProperty(message);
            }
        }

        /// <summary>
        /// Sends an empty-payload request to each monitor of a vehicle, but only when the vehicle
        /// has a latest heartbeat row and monitor info. For operator key "ABC", vehicle "1234" and
        /// monitor "mon-1" the topic is "mt/abc/1234/mon-1/mcu/req/loader_json".
        /// </summary>
        private async Task BuildPropertyByVehicle(string vehicleId)
        {
            var context = _mqttDataContextFactory.Create();
            var heartbeat = context.LatestHeartbeats
                .Where(x => x.VehicleId == vehicleId.ToString())
                .OrderByDescending(x => x.LastUpdate)
                .FirstOrDefault();

            if (heartbeat == null)
            {
                return;
            }

            var vehicleResponse = await _vehicleServices.GetVehicleByIdAsync(vehicleId);
            var foundVehicle = vehicleResponse.Value;
            if (foundVehicle == null || foundVehicle?.MonitorInfos == null)
            {
                return;
            }

            // The operator key is lowercased before it is placed in the topic.
            var opr = ConfigurationHelper.GetStringValue("Application", "OperatorKey").ToLower();
            foreach (var monitor in foundVehicle.MonitorInfos)
            {
                string topic = $"mt/{opr}/{vehicleId}/{monitor.Name}/mcu/req/loader_json";

                var apiMessage = new MqttApiMessage
                {
                    DestinationName = topic,
                    PayloadString = ""
                };

                await _mqttApiServices.PublishMqtt(apiMessage);
                // A 3-second pause follows each request, so a vehicle with 4 monitors takes at
                // least 12 seconds.
                await Task.Delay(3000);
            }
        }

        /// <summary>
        /// With an id, only a vehicle in _vehicles with that exact VehicleNo is handled, and an
        /// unknown id sends nothing; without one, every loaded vehicle is handled in sequence.
        /// </summary>
        private async Task PublishRequestCommand(string id)
        {
            if (!string.IsNullOrEmpty(id))
            {
                var vehicle = _vehicles.FirstOrDefault(x => x.VehicleNo == id);
                if (vehicle != null)
                {
                    await BuildPropertyByVehicle(vehicle.VehicleNo);
                }
            }
            else
            {
                foreach (var vehicle in _vehicles)
                {
                    await BuildPropertyByVehicle(vehicle.VehicleNo);
                }
            }
        }

        /// <summary>
        /// When IsFilterDevice is set, returns the loaded vehicles whose number is in the device
        /// filter list; otherwise returns the loaded vehicle list itself.
        /// </summary>
        private async Task<List<Vehicle>> GetDeviceFilterSettingsAsync()
        {
            var setting = _settingsProvider.Get();

            if (setting.IsFilterDevice)
            {
                var result = await _deviceFilterService.GetListAsync();
                // The filter numbers are not materialised, so Contains walks the filter result
                // again for each vehicle.
                var filterVehicleNumbers = result.Select(x => x.VehicleNumber);
                return _vehicles
                    .Where(x => filterVehicleNumbers.Contains(x.VehicleNo))
                    .ToList() ?? new List<Vehicle>();
            }

            return _vehicles;
        }
        /// <summary>
        /// Replaces _data with the records in the backup file when the file exists; a null
        /// deserialisation result gives an empty list, and invalid JSON throws to the caller.
        /// </summary>
        private void LoadBackupData()
        {
            if (File.Exists(_backupFilePath))
            {
                var jsonString = File.ReadAllText(_backupFilePath);
                _data = JsonSerializer.Deserialize<List<MaintenanceData>>(jsonString) ?? new List<MaintenanceData>();
            }
        }
        /// <summary>
        /// Overwrites the backup file with all current records; I/O errors reach UpdateCacheData,
        /// which logs them.
        /// </summary>
        private void SaveBackupData()
        {
            var jsonString = JsonSerializer.Serialize(_data);
            File.WriteAllText(_backupFilePath, jsonString);
        }

        /// <summary>
        /// Publish is called synchronously and a completed task is returned; an empty connection id
        /// is passed on as is.
        /// </summary>
        private Task SendMessageToSignalR(string handler, object message, string connectionId = "")
        {
            _eventPublishingServices.Publish(handler, message, connectionId, "MaintenanceServices.SendMessageToSignalR");
            return Task.CompletedTask;
        }

        /// <summary>
        /// Finds the vehicle owning this R5 address, ignoring case, and makes sure a GATEWAY record
        /// exists, starting as NA. A ping on the given port sets OK or OFFLINE and refreshes
        /// LastUpdate; a ping that throws sets NA and leaves LastUpdate unchanged.
        /// </summary>
        private async Task collectGatewayDataAsync(string ipAddress)
        {
            try
            {
                var vehicle = _vehicles?.FirstOrDefault(x => x.R5IPAddress?.Equals(ipAddress, StringComparison.OrdinalIgnoreCase) ?? false);
                if (vehicle == null)
                {
                    return;
                }

                // Initialize or update MaintenanceData for each name
                var existingData = _data.AsEnumerable().FirstOrDefault(x => x.Name != null && x.VehicleId == vehicle.VehicleNo.ToString() && x.Name.Equals(GATEWAY, StringComparison.OrdinalIgnoreCase));

                if (existingData == null)
                {
                    lock (_dataLock)
                    {
                        existingData = new MaintenanceData { VehicleId = vehicle.VehicleNo.ToString(), Name = GATEWAY, Status = NA };
                        _data.Add(existingData);
                    }
                }

                try
                {
                    var pingResult = await Task.Run(() => PingHelper.Execute(ipAddress, 5022));
                    // Reads the online flag from the ping result's Value.
                    existingData.Status = pingResult.Value.Online ? OK : OFFLINE;
                    existingData.LastUpdate = DateTime.UtcNow;
                }
                catch (Exception ex)
                {
                    if (existingData != null)
                    {
                        existingData.Status = NA;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error MaintenanceDashboardServices.collectGatewayDataAsync {exceptionMessage}", ex.Message);
            }
        }

        /// <summary>
        /// WiFi counts as OK only when the openNDS status output shows both expected markers, the
        /// portal script is executable and the webfas folder holds at least one file whose size is
        /// not "0"; otherwise it is NA. Missing credentials leave the record as it was, and any
        /// exception sets NA without touching LastUpdate.
        /// </summary>
        private async Task collectWiFiDataAsync(string ipAddress)
        {
            try
            {
                var vehicle = _vehicles?.FirstOrDefault(x => x.R1IPAddress?.Equals(ipAddress, StringComparison.OrdinalIgnoreCase) ?? false);
                if (vehicle == null)
                {
                    return;
                }

                // Initialize or update MaintenanceData for each name
                var existingData = _data.AsEnumerable().FirstOrDefault(x => x.Name != null && x.VehicleId == vehicle.VehicleNo.ToString() && x.Name.Equals(WIFI, StringComparison.OrdinalIgnoreCase));

                if (existingData == null)
                {
                    lock (_dataLock)
                    {
                        existingData = new MaintenanceData { VehicleId = vehicle.VehicleNo.ToString(), Name = WIFI, Status = NA };
                        _data.Add(existingData);
                    }
                }

                try
                {
                    var credentials = _openWRTSSHServiceClient.GetCredentials("DEFAULT");
                    if (credentials == null)
                    {
                        return;
                    }

                    // A 5-second connect timeout bounds each attempt; the client is disposed when
                    // the try block ends.
                    using var client = new SshClient(ipAddress, credentials.Username, credentials.Password)
                    {
                        ConnectionInfo = { Timeout = TimeSpan.FromSeconds(5) }
                    };

                    client.Connect();

                    var ndsctlStatus = await _openWRTSSHServiceClient.ExecuteAsync(client, "ndsctl status");
                    // Both marker strings must appear in a successful command result.
                    bool isNdsctlEnabled = ndsctlStatus.IsSuccess
                                        && ndsctlStatus.Value.Contains("openNDS Status")
                                        && ndsctlStatus.Value.Contains("Uptime:");

                    // The shell test prints a single word, EXECUTABLE or NOT_EXECUTABLE, which is
                    // compared after trimming below.
                    var checkFileExecutable = await _openWRTSSHServiceClient.ExecuteAsync(client, "[ -x '/opt/mnp/webfas/agree_continue_lp.sh' ] && echo EXECUTABLE || echo NOT_EXECUTABLE");

                    // Run the command first: the sizes of the folder's files (no directory entries)
                    var webfasCommand = await _openWRTSSHServiceClient.ExecuteAsync(client, "ls -lah /opt/mnp/webfas | awk '/^-/ {print $5}'");

                    // Then split lines
                    var webFASLines = webfasCommand.IsSuccess
                        ? webfasCommand.Value.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries)
                        : Array.Empty<string>();

                    // Chceck folder's WebFA not be empty
                    bool isWebFASUpdated = webfasCommand.IsSuccess && webFASLines.Any(size => size != "0");

                    // For example, sizes "0" and "0" make isWebFASUpdated false and the status NA,
                    // while a line such as "4.0K" makes it true.
                    bool isFileExecutable = checkFileExecutable.IsSuccess
                                            && webfasCommand.IsSuccess
                                            && checkFileExecutable.Value.Trim() == "EXECUTABLE"
                                            && isWebFASUpdated;

                    if (isNdsctlEnabled && isFileExecutable)
                    {
                        existingData.Status = OK;
                    }
                    else
                    {
                        existingData.Status = NA;
                    }

                    // The time is refreshed whenever all three commands have run, whether the
                    // result is OK or NA.
                    existingData.LastUpdate = DateTime.UtcNow;
                }
                catch (Exception ex)
                {
                    // A failure here, such as a refused connection, marks WiFi NA but keeps the
                    // last-seen time.
                    if (existingData != null)
                    {
                        existingData.Status = NA;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error MaintenanceDashboardServices.collectWiFiDataAsync {exceptionMessage}", ex.Message);
            }
        }
        /// <summary>
        /// Runs the SSD mount check and seven camera reachability checks over one SSH session to
        /// the R5 address. It only proceeds when the vehicle's GATEWAY record in the snapshot is
        /// OK. Records for all eight names are created or reused first; then each command's output
        /// sets OK or NA, and only OK refreshes LastUpdate. Connection errors are caught by type
        /// below and logged.
        /// </summary>
        private async Task collectDataFromSSHAsync(string ipAddress)
        {
            try
            {
                // Lookups below read this copy instead of the live list.
                var dataSnapshot = _data.ToList(); // create as snapshot for thread safety

                var vehicle = _vehicles.FirstOrDefault(x => x.R5IPAddress.Equals(ipAddress, StringComparison.OrdinalIgnoreCase));
                if (vehicle == null)
                {
                    return;
                }

                // No GATEWAY record gives a null status, which also ends the check.
                var gatewayStatus = dataSnapshot.Where(x => x.Name.Equals(GATEWAY, StringComparison.OrdinalIgnoreCase) && x.VehicleId.Equals(vehicle?.VehicleNo.ToString(), StringComparison.OrdinalIgnoreCase))
                                .FirstOrDefault()
                                ?.Status;

                if (gatewayStatus != OK)
                {
                    return;
                }


                // Keys are the uppercase device names the records are stored under. Each camera
                // command sends a line to the camera's port 80 through telnet and prints
                // "Connected" or "Not Connected".
                var sshCommands = new Dictionary<string, string>
                {
                    { R5_SSD_256G, "sh -c 'mount | grep /dev/sd'" },
                    { CAM_1, "(echo \"Test\"; sleep 1) | telnet 10.13.201.202 80 2>/dev/null | grep -q \"Connected\" && echo \"Connected\" || echo \"Not Connected\"" },
                    { CAM_2, "(echo \"Test\"; sleep 1) | telnet 10.13.201.204 80 2>/dev/null | grep -q \"Connected\" && echo \"Connected\" || echo \"Not Connected\"" },
                    { CAM_3, "(echo \"Test\"; sleep 1) | telnet 10.13.201.206 80 2>/dev/null | grep -q \"Connected\" && echo \"Connected\" || echo \"Not Connected\"" },
                    { CAM_4, "(echo \"Test\"; sleep 1) | telnet 10.13.201.208 80 2>/dev/null | grep -q \"Connected\" && echo \"Connected\" || echo \"Not Connected\"" },
                    { CAM_5, "(echo \"Test\"; sleep 1) | telnet 10.13.201.210 80 2>/dev/null | grep -q \"Connected\" && echo \"Connected\" || echo \"Not Connected\"" },
                    { CAM_6, "(echo \"Test\"; sleep 1) | telnet 10.13.201.212 80 2>/dev/null | grep -q \"Connected\" && echo \"Connected\" || echo \"Not Connected\"" },
                    { CAM_7, "(echo \"Test\"; sleep 1) | telnet 10.13.201.214 80 2>/dev/null | grep -q \"Connected\" && echo \"Connected\" || echo \"Not Connected\"" }
                };

                // Create or update MaintenanceData for all names at once
                var existingData = sshCommands.Keys.ToDictionary(
                 name => name,
                 name =>
                 {
                     // An existing record is reused as the same object, so updates below reach
                     // _data; otherwise a new record starts with no status and no time.
                     var data = dataSnapshot.AsEnumerable().FirstOrDefault(x => x.Name != null && x.VehicleId == vehicle.VehicleNo.ToString() && x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                     if (data == null)
                     {
                         data = new MaintenanceData
                         {
                             VehicleId = vehicle.VehicleNo.ToString(),
                             Name = name
                         };
                     }
                     return data;
                 });

                foreach (var name in sshCommands.Keys)
                {

                    lock (_dataLock)
                    {
                        // Adds each record that is not yet in _data under the lock.
                        if (!_data.Contains(existingData[name]))
                        {
                            _data.Add(existingData[name]);
                        }

                        // An empty address marks every record NA.
                        if (string.IsNullOrEmpty(ipAddress))
                        {
                            existingData[name].Status = NA;
                        }
                    }
                }

                // Uses the credentials stored under "DEFAULT"; without them the records stay as
                // prepared above.
                var credentials = _openWRTSSHServiceClient.GetCredentials("DEFAULT");

                if (credentials == null)
                {
                    return;
                }

                using var client = new SshClient(ipAddress, credentials.Username, credentials.Password)
                {
                    ConnectionInfo = { Timeout = TimeSpan.FromSeconds(5) }
                };

                client.Connect();

                // Commands run one after another on the same connection.
                foreach (var (name, cmd) in sshCommands)
                {
                    try
                    {
                        var result = await _openWRTSSHServiceClient.ExecuteAsync(client, cmd);
                        // A failed command marks only its own device NA and moves on to the next.
                        if (!result.IsSuccess)
                        {
                            existingData[name].Status = NA;
                            continue;
                        }

                        // Newlines are removed, so output "Connected\n" equals "Connected" below.
                        var value = result.Value.Replace("\n", string.Empty);

                        // Status 1
                        bool isConnected = value.Equals("Connected", StringComparison.OrdinalIgnoreCase);

                        // Status 2
                        bool isMounted = value.Contains("on /mnt/cameraRecord", StringComparison.OrdinalIgnoreCase);

                        // SSD output such as "/dev/sda1 on /mnt/cameraRecord type ext4" gives OK;
                        // camera output "Not Connected" gives NA.
                        existingData[name].Status = (name == R5_SSD_256G ? isMounted : isConnected) ? OK : NA;

                        // Only a passing check moves the time forward, so with a 60-second
                        // threshold a camera last passing 90 seconds ago shows OFFLINE on the
                        // dashboard.
                        if ((name == R5_SSD_256G && isMounted) || (name != R5_SSD_256G && isConnected))
                        {
                            existingData[name].LastUpdate = DateTime.UtcNow;
                        }
                    }
                    catch (Exception ex)
                    {
                        // An exception from one command affects only that device's status.
                        existingData[name].Status = NA;
                    }
                }
            }
            catch (Renci.SshNet.Common.SshAuthenticationException)
            {
                // The specific SSH and socket exceptions are caught before the general one, so
                // each gets its own log message; authentication failures are logged as warnings.
                _logger.LogWarning("Authentication failed when connecting to {IpAddress}", ipAddress);
            }
            catch (Renci.SshNet.Common.SshOperationTimeoutException)
            {
                _logger.LogError("Timeout occurred when connecting to {IpAddress}", ipAddress);
            }
            catch (SocketException)
            {
                _logger.LogError("Network error when trying to reach {IpAddress}", ipAddress);
            }
            catch (TimeoutException)
            {
                _logger.LogError("Timeout occurred when connecting to {IpAddress}", ipAddress);
            }
            catch (Exception ex) // Catch any unexpected exceptions
            {
                _logger.LogError("Unexpected error when connecting to {IpAddress}", ipAddress);
            }
        }


        /// <summary>
        /// Copies _data into a new list, stores it under CacheKey and then writes the backup file;
        /// any failure is logged and the earlier cache entry stays.
        /// </summary>
        private void UpdateCacheData()
        {
            try
            {
                if (_data != null)
                {
                    // Update memory cache
                    var updatedList = _data
                        .AsEnumerable()
                        .ToList();

                    _cacheService.Set(CacheKey, updatedList);

                    // Save to backup file
                    SaveBackupData();
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error MaintenanceDashboardServices.UpdateCacheData {exceptionMessage}", ex.Message);
            }
        }

        /// <summary>
        /// Returns a fresh list from the cache entry, or, when the key is missing, stores the live
        /// _data list under the key and returns a copy of it.
        /// </summary>
        private List<MaintenanceData> GetCachedData()
        {
            var cachedData = _cacheService.GetList<MaintenanceData>(CacheKey);

            if (cachedData == null)
            {
                _cacheService.Set(CacheKey, _data);
            }

            return (cachedData ?? _data).ToList();
        }
        /// <summary>
        /// R5 heartbeats are recognised by this topic segment.
        /// </summary>
        private async Task GetR5DataAsync(MTMqttMessage? jobData)
        {

            await ProcessDataAsync(jobData, "vcg-1-5/cpu/status/heartbeat");
        }

        /// <summary>
        /// R1 heartbeats are recognised by this topic segment.
        /// </summary>
        private async Task GetR1DataAsync(MTMqttMessage? jobData)
        {
            await ProcessDataAsync(jobData, "vcg-2-0/cpu/status/heartbeat");
        }
    }
}
