/*
 * Builds fleet operating statistics for the operator. GetOperatingStatisticsAsync loads MQTT
 * heartbeats, the vehicle list and an OpenWisp device snapshot in parallel. Depending on operator
 * settings, it also reads GTFS vehicle positions and Fortigate VPN connections, then packs the
 * online-status inputs into an OnlineStatusSources. BuildOperatingStatistics makes one pass over
 * the vehicles to count online vehicles, heartbeats and monitor devices, and one pass over the
 * GTFS positions to count vehicles on route and in depot. A failed vehicle or VPN load returns an
 * error response instead of statistics.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Prireto.Common.Core;
using Prireto.Common.DataAccess.Domain;
using Prireto.Integration.Fortigate.Domain;
using Prireto.Integration.Fortigate.Interfaces;
using Prireto.Integration.GTFS.DataAccess.Domain;
using Prireto.Integration.MQTT.DataAccess.Interfaces;
using Prireto.Integration.MQTT.Domain;
using Prireto.Integration.MQTT.Interfaces;
using Prireto.Integration.OpenWisp.Services;
using Prireto.Integration.OpenWisp.Services.API.Domain;
using Prireto.Integration.OpenWisp.Services.API.Interfaces;
using Prireto.Integration.OpenWisp.Services.Domain;
using Prireto.Evnolia.Domain.Settings;
using Prireto.Evnolia.Services.API.Domain;
using Prireto.Evnolia.Services.API.Domain.Asset;
using Prireto.Evnolia.Services.API.Interfaces;
using Prireto.Evnolia.Services.API.Interfaces.Statistics;
using Prireto.Evnolia.Services.API.Interfaces.Vehicle;
using Prireto.Evnolia.Services.API.Services.Extensions;
using Prireto.Evnolia.Services.API.Services.Utils;
using Microsoft.Extensions.Logging;

namespace Prireto.Evnolia.Services.API.Services.Statistics;

public class StatisticsServices : IStatisticsServices
{
    /// <summary>
    /// Counters filled by GetOnlineStats; all of them start at zero and are only ever incremented.
    /// </summary>
    private record OnlineStats
    {
        public int VehiclesOnline { get; set; }
        public int VehiclesWithHeartbeat { get; set; }
        public int DevicesOnline { get; set; }
        public int DevicesWithHeartbeat { get; set; }
    }

    /// <summary>
    /// GTFS counters; a default instance, with both values at zero, is used when positions are not
    /// read.
    /// </summary>
    private record GtfsStats
    {
        public int OnRoute { get; set; }
        public int InDepot { get; set; }
    }

    private IGtfsApiStore _gtfsApiStore;
    private IFortigateServices _fortigateServices;
    private IMqttDataAccessServices _mqttDataAccessServices;
    private IVehicleServices _vehicleServices;
    private IDepotInformationServices _depotInformationServices;

    private MonitorOnlineCheckResolver _monitorOnlineCheckResolver;
    /// <summary>
    /// Null when the constructor receives none; it is passed unchanged to OpenWispSnapshotLoader.
    /// </summary>
    private IOpenWispApiServices? _openWispApiServices;
    private readonly ILogger<StatisticsServices> _logger;
    private readonly OperatorInfoSettings _operatorInfoSettings;
    private readonly MqttClientSettings _mqttClientSettings;
    private readonly VehicleInfoSettings _vehicleInfoSettings;

    public StatisticsServices(
        IGtfsApiStore gtfsApiStore,
        IFortigateServices fortigateServices,
        IMqttDataAccessServices mqttDataAccessServices,
        IVehicleServices vehicleServices,
        IDepotInformationServices depotInformationServices,
        IOperatorInfoSettingsProvider operatorInfoSettingsProvider,
        IMqttClientSettingsProvider mqttClientSettingsProvider,
        IVehicleInfoSettingsProvider vehicleInfoSettingsProvider,
        MonitorOnlineCheckResolver monitorOnlineCheckResolver,
        ILoggerFactory loggerFactory,
        IOpenWispApiServices? openWispApiServices = null)
    {
        _gtfsApiStore = gtfsApiStore;
        _fortigateServices = fortigateServices;
        _mqttDataAccessServices = mqttDataAccessServices;
        _vehicleServices = vehicleServices;
        _depotInformationServices = depotInformationServices;
        _monitorOnlineCheckResolver = monitorOnlineCheckResolver;
        _openWispApiServices = openWispApiServices;

        _logger = loggerFactory.CreateLogger<StatisticsServices>();
        // The settings are read once here and kept for the lifetime of this instance.
        _operatorInfoSettings = operatorInfoSettingsProvider.Get();
        _mqttClientSettings = mqttClientSettingsProvider.Get();
        _vehicleInfoSettings = vehicleInfoSettingsProvider.Get();
    }

    /// <summary>
    /// Gets the operating statistics for the operator
    /// </summary>
    /// <returns>Response of OperatingStatistics</returns>
    public async Task<Response<OperatingStatistics>> GetOperatingStatisticsAsync()
    {
        Response<IList<VPNConnection>>? connectionInfoResponse = null;
        IReadOnlyList<VehiclePosition>? vehiclePositions = null;

        // Positions stay null when the operator has no GTFS info, which later makes the on-route
        // and in-depot counts zero.
        if (_operatorInfoSettings.HasGtfsInfo)
        {
            vehiclePositions = _gtfsApiStore.VehiclePositions;
        }

        // All three loads start before any of them is awaited, so they run concurrently. If any of
        // them throws, WhenAll rethrows, and the method fails with that exception rather than
        // returning an error response.
        var mqttHeartbeatsTask = _mqttDataAccessServices.LoadLatestHeartbeatsAsync();
        var vehiclesTask = _vehicleServices.LoadVehiclesAsync();
        var openWispTask = OpenWispSnapshotLoader.LoadAsync(_openWispApiServices, _logger);

        await Task.WhenAll(mqttHeartbeatsTask, vehiclesTask, openWispTask);

        // The tasks have completed by this point, so these awaits only unwrap their results.
        IList<MTMqttHeartbeat> mqttHeartbeats = await mqttHeartbeatsTask;
        Response<IList<Vehicle>> vehiclesResponse = await vehiclesTask;
        OpenWispDeviceListResult openWispDevices = await openWispTask;

        // This check runs after all three loads finish, so the heartbeat and OpenWisp results are
        // discarded when the vehicle load fails.
        if (!vehiclesResponse.IsSuccess)
        {
            _logger.LogError("Failed to load vehicles: {error}", vehiclesResponse.Message);
            return Response<OperatingStatistics>.Error(vehiclesResponse.Message);
        }

        // The VPN connection list is loaded only for IPsec operators and only after the parallel
        // loads. Otherwise connectionInfoResponse stays null and the sources receive a null
        // connection list.
        if (_operatorInfoSettings.UseIpSec)
        {
            connectionInfoResponse = await _fortigateServices.LoadConnectionInfoAsync();
            if (!connectionInfoResponse.IsSuccess)
            {
                _logger.LogError(
                    "Failed to load vehicle connection information: " + connectionInfoResponse.Message);
                return Response<OperatingStatistics>.Error(connectionInfoResponse.Message);
            }
        }

        // Gathers every online-status input into one object so that each vehicle's status can be
        // resolved from it by vehicle number.
        OnlineStatusSources onlineStatusSources = new OnlineStatusSources(_operatorInfoSettings.Key,
            _mqttClientSettings.OnlineIndicatorSecond,
            _vehicleInfoSettings.R5Slot,
            _operatorInfoSettings.OnlineCheck, mqttHeartbeats,
            connectionInfoResponse?.Value,
            openWispDevices.Devices, openWispDevices.IsStale,
            openWispLastCheckedUtc: openWispDevices.LastCheckedUtc,
            monitorOnlineChecks: _monitorOnlineCheckResolver.Build());

        var statistics = BuildOperatingStatistics(vehiclesResponse.Value, onlineStatusSources, vehiclePositions);

        return Response<OperatingStatistics>.Success(statistics);
    }

    private OperatingStatistics BuildOperatingStatistics(
        IList<Vehicle> vehicles,
        OnlineStatusSources onlineStatusSources,
        IReadOnlyList<VehiclePosition>? vehiclePositions)
    {
        int vehiclesCount = vehicles.Count;

        var onlineStats = GetOnlineStats(vehicles, onlineStatusSources);
        var gtfsStats = vehiclePositions != null ? GetGtfsStats(vehiclePositions) : new GtfsStats();

        // Offline is derived, not counted: with 10 vehicles and 7 online, VehiclesOffLine is 3.
        // The on-route and in-depot counts come from GTFS positions, not from this vehicle list,
        // so they need not add up to the total.
        var result = new OperatingStatistics
        {
            VehiclesTotal = vehiclesCount,
            VehiclesOnline = onlineStats.VehiclesOnline,
            VehiclesOffLine = vehiclesCount - onlineStats.VehiclesOnline,
            VehiclesWithHeartbeat = onlineStats.VehiclesWithHeartbeat,
            VehiclesOnRoute = gtfsStats.OnRoute,
            VehiclesInDepot = gtfsStats.InDepot,
            DevicesOnline = onlineStats.DevicesOnline,
            DevicesWithHeartbeat = onlineStats.DevicesWithHeartbeat
        };

        return result;
    }

    /// <summary>
    /// Gets the online stats from a vehicle list in a single loop
    /// </summary>
    /// <param name="vehicles">List with vehicle objects</param>
    /// <param name="sources">OnlineStatusSources for determining online state</param>
    /// <returns>Onlinestats object</returns>
    private static OnlineStats GetOnlineStats(IList<Vehicle> vehicles, OnlineStatusSources sources)
    {
        var onlineStats = new OnlineStats();

        foreach (var vehicle in vehicles)
        {
            // Each vehicle is resolved once, and its status feeds all four counters.
            var status = sources.ResolveOnlineStatus(vehicle.VehicleNo);

            if (status.IsOnline)
            {
                onlineStats.VehiclesOnline++;
            }

            if (status.HasMqttHeartbeat)
            {
                onlineStats.VehiclesWithHeartbeat++;
            }

            // Device counts are per monitor. A vehicle with three monitors, two of them online and
            // one with a heartbeat, adds 2 to DevicesOnline and 1 to DevicesWithHeartbeat.
            onlineStats.DevicesOnline += status.OnlineMonitorCount;
            onlineStats.DevicesWithHeartbeat +=
                status.Monitors.Count(x => x.HasMqttHeartbeat);
        }

        return onlineStats;
    }

    /// <summary>
    /// Gets the GTFS stats from a GTFS vehicle list in a single loop
    /// </summary>
    /// <param name="vehiclePositions">List with vehicle positions</param>
    /// <returns>The GTFS stats object</returns>
    private GtfsStats GetGtfsStats(IReadOnlyList<VehiclePosition> vehiclePositions)
    {
        // This is an instance method, unlike GetOnlineStats, because the depot test needs the
        // injected depot information services.
        var gtfsStats = new GtfsStats();

        foreach (var position in vehiclePositions)
        {
            // A position counts as on route only when it has a nonempty trip id and is active.
            if (!string.IsNullOrEmpty(position.TripId) && position.IsActive)
            {
                gtfsStats.OnRoute++;
            }

            // The depot test is independent of the on-route test, so a single position can add to
            // both counts.
            MTGeoCoordinate vehiclePosition =
                new MTGeoCoordinate(position.Location.Latitude, position.Location.Longitude);
            if (_depotInformationServices.IsInDepot(vehiclePosition))
            {
                gtfsStats.InDepot++;
            }
        }

        return gtfsStats;
    }
}
