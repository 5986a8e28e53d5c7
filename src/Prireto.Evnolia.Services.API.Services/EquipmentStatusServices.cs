/*
 * Builds an equipment status report for one operator and returns it as a DataSet.
 * LoadReportByOperatorAsync drives the whole flow: it loads vehicles, Mikrotik router connections
 * and accounts, Fortigate VPN connections and users, GTFS trip details for active vehicle
 * positions, and the latest MQTT heartbeats. Vehicles, connections and heartbeats are fed into a
 * status build session, and each result item becomes report lines. Error and warning messages are
 * then added by comparing the account names expected for each vehicle device against what each
 * system holds. ModulesDeliveryGetter is reset before the per-item tasks run and read only after
 * they all finish.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Prireto.Common.Core;
using Prireto.Common.Core.Configuration;
using Prireto.Common.Network.Utils;
using Prireto.Integration.Fortigate.Domain;
using Prireto.Integration.Fortigate.Interfaces;
using Prireto.Integration.GTFS.DataAccess.Domain;
using Prireto.Integration.GTFS.DataAccess.Interfaces;
using Prireto.Integration.GTFS.DataAccess.PostgreSQL.Extensions;
using Prireto.Integration.GTFS.Domain.API;
using Prireto.Integration.GTFS.Utils;
using Prireto.Integration.Mikrotik.Domain;
using Prireto.Integration.Mikrotik.Interfaces;
using Prireto.Integration.MQTT.DataAccess.Interfaces;
using Prireto.Integration.MQTT.Domain;
using Prireto.Integration.Odoo.API.Domain.Extensions;
using Prireto.Integration.Odoo.API.Domain.Vehicle;
using Prireto.Evnolia.Services.API.Domain;
using Prireto.Evnolia.Services.API.Domain.Reporting;
using Prireto.Evnolia.Services.API.Interfaces;
using Prireto.Evnolia.Services.API.Interfaces.Vehicle;
using Prireto.Evnolia.Services.API.Services.Extensions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Prireto.Evnolia.Services.API.Services
{
    public class EquipmentStatusServices : IEquipmentStatusServices
    {
        private IOdooVehicleServices _odooVehicleServices;
        private IMikrotikServicesFactory _mikrotikServicesFactory;
        private IMqttDataAccessServices _mqttDataAccessServices;
        private IFortigateServices _fortigateServices;
        private IVehicleStatusInfoFactory _vehicleStatusInfoFactory;
        private IGtfsApiStore _gtfsApiStore;
        private IGtfsStaticStore _gtfsStaticStore;

        #region Private Fields

        private readonly ILogger<EquipmentStatusServices> _logger;
        private readonly IConfiguration _configuration;
        /// <summary>
        /// Built once in the constructor and never reassigned, so every report uses the router
        /// settings that were current at construction.
        /// </summary>
        private readonly MikrotikConnectionConfig _awsChrConnectionConfig;

        #endregion

        public EquipmentStatusServices(IOdooVehicleServices odooVehicleServices,
            IAwsChrConnectionSettingsProvider awsChrConnectionSettingsProvider,
            IMikrotikServicesFactory mikrotikServicesFactory,
            IMqttDataAccessServices mqttDataAccessServices,
            IFortigateServices fortigateServices,
            IVehicleStatusInfoFactory vehicleStatusInfoFactory,
            IGtfsApiStore gtfsApiStore,
            IGtfsStaticStore gtfsStaticStore,
            ILoggerFactory loggerFactory)
        {
            _odooVehicleServices = odooVehicleServices;
            _mikrotikServicesFactory = mikrotikServicesFactory;
            _mqttDataAccessServices = mqttDataAccessServices;
            _fortigateServices = fortigateServices;
            _vehicleStatusInfoFactory = vehicleStatusInfoFactory;
            _gtfsApiStore = gtfsApiStore;
            _gtfsStaticStore = gtfsStaticStore;
            _logger = loggerFactory.CreateLogger<EquipmentStatusServices>();
            // Only read later, for the MCU user name and password handed to each report line task.
            _configuration = ConfigurationHelper.Get();
            _awsChrConnectionConfig = awsChrConnectionSettingsProvider.Get().ToMikrotikConnectionConfig();
        }


        /// <summary>
        /// Awaits the Odoo vehicles and MQTT heartbeats. The Mikrotik and Fortigate loads are
        /// synchronous calls. Fortigate failures are logged and become empty lists, while a
        /// Mikrotik failure is not caught here.
        /// </summary>
        public async Task<DataSet> LoadReportByOperatorAsync(string operatorKey)
        {
            Stopwatch timer = new Stopwatch();
            timer.Start();

            // Step 01. Load Vehicles
            var vehicles = await _odooVehicleServices.LoadByOperatorAsync(operatorKey);

            // Step 02. Load Mikrotik Data
            var awsRouterInfo = DoLoadAwsRouterInfo();
            // Both lists were already reduced in place by DoLoadAwsRouterInfo to names starting
            // with "mnpx".
            var awsConnections = awsRouterInfo.Connections;
            var awsUserAccounts = awsRouterInfo.Secrets;

            // Step 03. Load All Fortigate Data
            var fortigateConnections = DoLoadFortigateConnections(operatorKey);
            // Both lists hold only entries whose user name starts with operatorKey. If a load
            // fails, its list is empty, so step 11 reports every expected account for every device
            // as missing.
            var fortigateUserAccounts = DoLoadFortigateUserAccounts(operatorKey);

            // Step 06. Load all trip infos
            var tripIds = _gtfsApiStore.ActiveVehiclePositions.Values.Select(item => item.TripId).Distinct().ToList();
            // Duplicate trip ids are removed first. Trips that cannot be fully resolved in the
            // static store are silently left out of tripInfo.
            var tripInfo = GetTripInfoFromTripIds(tripIds);

            // Step 08. Load latest heartbeat per vehicle
            var heartbeats = await _mqttDataAccessServices.LoadLatestHeartbeatsByOperatorAsync(operatorKey);

            // Step 09. Build Vehicle Status Info, Collect all vehicle status info

            // Step 10. Build the report
            // Vehicle Status  -> Vehicle, Record, information
            // Mikrotik Report
            // Fortigate Report
            // Vehicle Exception Report
            VehicleStatusReport report = new VehicleStatusReport()
            {
                OperatorKey = operatorKey,
                ReportDate = DateTime.Now,
                Name = "Equipment Status Report",
                OperatorId = 0
            };

            // The session collects its inputs through Add. GetResult is called only after all four
            // inputs have been added.
            var vehicleStatusInfoBuildSession = _vehicleStatusInfoFactory.CreateSession();

            vehicleStatusInfoBuildSession.Add(vehicles);
            vehicleStatusInfoBuildSession.Add(awsConnections);
            vehicleStatusInfoBuildSession.Add(fortigateConnections);
            vehicleStatusInfoBuildSession.Add(heartbeats);

            // A new fence set is created for each report and used only by the small report lines.
            var viaDepotFence = new ViaDepotFences();

            var result = vehicleStatusInfoBuildSession.GetResult();

            // GetValue<string> yields null when the MCU section or key is absent, and that null is
            // passed on to every report line task.
            var user = _configuration.GetSection("MCU").GetValue<string>("UserName");
            var pass = _configuration.GetSection("MCU").GetValue<string>("Password");
            // Must come before the tasks are created, so the failed addresses read afterwards come
            // from this run's tasks.
            ModulesDeliveryGetter.Reset();
            // Select is lazy, so the tasks start when Task.WhenAll enumerates them and then run
            // concurrently. The results array keeps the order of result.
            var tasks = result.Select(async item =>
            {
                return await item.ToVehicleReportLine(user, pass);
            });

            var final = Task.WhenAll(tasks);
            // If any line task throws, the exception surfaces here and no report is returned.
            await final;


            // Read only after every task has completed, so all connection failures have been
            // recorded.
            var failedConnections = ModulesDeliveryGetter.GetFailedAddresses();
            foreach (var failedAddress in failedConnections)
            {
                _logger.LogWarning($"failed connecting to {failedAddress}");
            }
            // Result does not block here because the task was already awaited.
            report.Add(final.Result);
            // Small lines are built synchronously, one for each session item, from the same
            // connection lists, the active positions, the resolved trips and the fences.
            report.Add(result.Select(item => item.ToVehicleReportLineSmall(awsConnections, fortigateConnections,_gtfsApiStore.ActiveVehiclePositions, tripInfo, viaDepotFence)).ToList());

            // Step 11. Create messages for all other problems
            report.Add(BuildAwsWarningMessages(vehicles, awsUserAccounts));
            // The overload is chosen by the list type. User accounts produce missing-account
            // errors, and connections produce duplicate-connection warnings.
            report.Add(BuildFortigateWarningMessages(vehicles, fortigateUserAccounts).ToList());
            report.Add(BuildFortigateWarningMessages(vehicles, fortigateConnections).ToList());

            // Step 12. Convert report to Dataset
            var dataSet = report.ToDataSet();

            timer.Stop();

            _logger.LogInformation("Time Elapsed {ElapsedMilliseconds} ms", timer.ElapsedMilliseconds);
            return dataSet;
        }

        /// <summary>
        /// Expects one account per device, numbered from 1. A vehicle with VehicleNo 12 and two
        /// devices needs accounts mnpx12_1 and mnpx12_2, compared ignoring case. A device count of
        /// zero or less produces no messages. The whole account list is scanned once for each
        /// device.
        /// </summary>
        private IList<VehicleBuildMessage> BuildAwsWarningMessages(IList<Vehicle> vehicles, IList<MKPppSecret> awsUserAccounts)
        {
            List<VehicleBuildMessage> result = new List<VehicleBuildMessage>();
            foreach (var vehicle in vehicles)
            {
                var deviceCount = vehicle.GetDeviceCount();
                for (int deviceIndex = 1; deviceIndex <= deviceCount; deviceIndex++)
                {
                    string accountName = $"mnpx{vehicle.VehicleNo}_{deviceIndex}";
                    bool found = awsUserAccounts.Any(item => string.Compare(item.Name, accountName, StringComparison.InvariantCultureIgnoreCase) == 0);
                    if (!found)
                    {
                        VehicleBuildMessage message = VehicleBuildMessage.Error(vehicle.Id, vehicle.VehicleNo, vehicle.Name, $"AWS Account {accountName} is missing for vehicle[{vehicle.Name}] and device[{deviceIndex}].");
                        result.Add(message);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Expected user names have the form VIA-{VehicleNo}-{index}, for example VIA-12-1 and
        /// VIA-12-2 for two devices. The list was filtered to names starting with operatorKey, so
        /// an expected name can only match if it also begins with operatorKey.
        /// </summary>
        private IList<VehicleBuildMessage> BuildFortigateWarningMessages(IList<Vehicle> vehicles, IList<VPNUser> fortigateUserAccounts)
        {
            List<VehicleBuildMessage> result = new List<VehicleBuildMessage>();
            foreach (var vehicle in vehicles)
            {
                var deviceCount = vehicle.GetDeviceCount();
                for (int deviceIndex = 1; deviceIndex <= deviceCount; deviceIndex++)
                {
                    string accountName = $"VIA-{vehicle.VehicleNo}-{deviceIndex}";

                    bool found = fortigateUserAccounts.Any(item => string.Compare(item.UserName, accountName, StringComparison.InvariantCultureIgnoreCase) == 0);
                    if (!found)
                    {
                        VehicleBuildMessage message = VehicleBuildMessage.Error(vehicle.Id, vehicle.VehicleNo, vehicle.Name, $"Fortigate Account {accountName} is missing for vehicle[{vehicle.Name}] and device[{deviceIndex}].");
                        result.Add(message);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Only duplicates are reported here; a device with zero or one matching connection
        /// produces nothing. When three connections share VIA-12-1, three warnings are added, one
        /// for each connection and each showing that connection's IP details and the count 3.
        /// </summary>
        private IList<VehicleBuildMessage> BuildFortigateWarningMessages(IList<Vehicle> vehicles, IList<VPNConnection> fortigateConnections)
        {
            List<VehicleBuildMessage> result = new List<VehicleBuildMessage>();
            foreach (var vehicle in vehicles)
            {
                var deviceCount = vehicle.GetDeviceCount();
                for (int deviceIndex = 1; deviceIndex <= deviceCount; deviceIndex++)
                {
                    string connectionName = $"VIA-{vehicle.VehicleNo}-{deviceIndex}";

                    // The count decides whether to warn. The same filter is then run again to list
                    // each duplicate.
                    var foundCount = fortigateConnections.Count(item => string.Compare(item.NormalizedUser, connectionName, StringComparison.InvariantCultureIgnoreCase) == 0);
                    if (foundCount > 1)
                    {
                        var connectionInfo = fortigateConnections.Where(item => string.Compare(item.NormalizedUser, connectionName, StringComparison.InvariantCultureIgnoreCase) == 0);
                        foreach (var info in connectionInfo)
                        {
                            VehicleBuildMessage message = VehicleBuildMessage.Warning(vehicle.Id, vehicle.VehicleNo, vehicle.Name, ($"Fortigate Connection {connectionName} has multiple connections [{foundCount}]. ConfigurationError. ConnectionInfo=[{info.ToStringWithIP()}] "));
                            result.Add(message);
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Builds a new Mikrotik client on every call and cannot be cancelled, because it passes
        /// CancellationToken.None. The returned lists are changed in place before they are
        /// returned.
        /// </summary>
        private VirtualRouterInfo DoLoadAwsRouterInfo()
        {
            IMikrotikServices awsApi = _mikrotikServicesFactory.Build(_awsChrConnectionConfig);

            var actives = awsApi.GetVirtualRouterInfo(CancellationToken.None);

            // Walks backwards so that RemoveAt does not shift the entries still to be visited.
            // Going forward over [a, x, b] and removing a at index 0 would move x to index 0 and
            // skip it.
            for (int index = actives.Connections.Count - 1; index >= 0; index--)
            {
                var item = actives.Connections[index];
                if (!item.Name.StartsWith("mnpx", StringComparison.InvariantCultureIgnoreCase))
                {
                    actives.Connections.RemoveAt(index);
                    continue;
                }
            }

            // Same backward in-place removal as above, applied to the PPP secrets.
            for (int index = actives.Secrets.Count - 1; index >= 0; index--)
            {
                var item = actives.Secrets[index];
                if (!item.Name.StartsWith("mnpx", StringComparison.InvariantCultureIgnoreCase))
                {
                    actives.Secrets.RemoveAt(index);
                    continue;
                }
            }

            return actives;
        }

        /// <summary>
        /// Returns an empty list instead of throwing when the Fortigate call fails. The filter
        /// removes null or empty NormalizedUser values before StartsWith runs on them. The result
        /// is sorted by user name.
        /// </summary>
        private IList<VPNConnection> DoLoadFortigateConnections(string operatorKey)
        {
            var fortinetResponse = _fortigateServices.LoadConnectionInfo();

            if (!fortinetResponse.IsSuccess)
            {
                _logger.LogError("EquipmentStatusServices.DoLoadFortigateConnections. Failed to load connection info: {errorMessage}", fortinetResponse.Message);

                return new List<VPNConnection>();
            }

            IList<VPNConnection> connections = fortinetResponse.Value;

            //Fortigate returns every single result even if the query constraint doesn't match their host-name config value of entry.
            //Therefore, we need to filter these values and return only applicable entries.

            var fortigateConnections = connections.Where(item => !string.IsNullOrEmpty(item.NormalizedUser)).Where(item => item.NormalizedUser.StartsWith(operatorKey, StringComparison.InvariantCultureIgnoreCase)).OrderBy(item => item.NormalizedUser).ToList();


            return fortigateConnections;
        }

        /// <summary>
        /// Mirrors DoLoadFortigateConnections for user accounts. A failed call returns an empty
        /// list, and the result is filtered by operatorKey prefix and sorted by UserName.
        /// </summary>
        private IList<VPNUser> DoLoadFortigateUserAccounts(string operatorKey)
        {
            var fortigateResponse = _fortigateServices.LoadUserInfo();

            if (!fortigateResponse.IsSuccess)
            {
                _logger.LogError("EquipmentStatusServices.DoLoadFortigateUserAccounts. Failed to load connection info: {errorMessage}", fortigateResponse.Message);

                return new List<VPNUser>();
            }

            IList<VPNUser> userAccounts = fortigateResponse.Value;

            //Fortigate returns every single result even if the query constraint doesn't match their host-name config value of entry.
            //Therefore, we need to filter these values and return only applicable entries.
            userAccounts = userAccounts.Where(item => !string.IsNullOrEmpty(item.UserName)).Where(item => item.UserName.StartsWith(operatorKey, StringComparison.InvariantCultureIgnoreCase)).OrderBy(item => item.UserName).ToList();
            return userAccounts;
        }

        /// <summary>
        /// Each trip id goes through four chained lookups: trip, trip info, first stop and last
        /// stop. The &amp;&amp; short-circuits at the first miss, so a trip is kept only when all
        /// four succeed.
        /// </summary>
        private IList<TripInfoExt> GetTripInfoFromTripIds(IList<string> tripIds)
        {
            List<TripInfoExt> results = new List<TripInfoExt>();
            foreach (var tripId in tripIds)
            {
                if (_gtfsStaticStore.TripsById.TryGetValue(tripId, out TripDto tripDto) && _gtfsStaticStore.TripInfoByTripPk.TryGetValue(tripDto.TripPk, out TripInfo tripInfoDto) &&
                    _gtfsStaticStore.StopsByPk.TryGetValue(tripInfoDto.FirstStopPk, out StopDto firstStopDto) && _gtfsStaticStore.StopsByPk.TryGetValue(tripInfoDto.LastStopPk, out StopDto lastStopDto))
                {
                    // BlockId falls back to 0 when absent. Departure and arrival times are stored
                    // as their ToString text.
                    var newTripInfo = new TripInfoExt
                    {
                        TripId = tripId,
                        RouteId = tripInfoDto.Route.Id,
                        TripName = tripDto.ShortName,
                        BikesAllowed = tripDto.BikesAllowed,
                        TripHeadsign = tripDto.Headsign,
                        BlockId = tripDto.BlockId ?? 0,
                        AgencyId = tripInfoDto.Route.AgencyId,
                        RouteShortName = tripInfoDto.Route.ShortName,
                        RouteLongName = tripInfoDto.Route.LongName,
                        RouteColor = tripInfoDto.Route.Color,
                        RouteTextColor = tripInfoDto.Route.TextColor,
                        RouteDescription = tripInfoDto.Route.Description,
                        FirstStopSequence = tripInfoDto.FirstStopSequence,
                        FirstStopId = firstStopDto.Id,
                        FirstDepartureTime = tripInfoDto.FirstDepartureTime.ToString(),
                        FirstStopStopName = firstStopDto.ResolveStopName(),
                        LastStopSequence = tripInfoDto.LastStopSequence,
                        LastStopId = lastStopDto.Id,
                        LastArrivalTime = tripInfoDto.LastArrivalTime.ToString(),
                        LastStopStopName = lastStopDto.ResolveStopName()
                    };

                    // Output order follows the order of tripIds, minus any trips that were
                    // skipped.
                    results.Add(newTripInfo);
                }
            }
            return results;
        }
    }
}
