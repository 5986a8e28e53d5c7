/*
 * Exercises AVMS payload generation and delivery end to end against the shared host. OnRouteAsync
 * puts a vehicle on a trip: it writes static GTFS rows to the database, swaps the shared realtime
 * state, and refreshes the static and API stores before running the test body. The test then
 * checks the XML files written under a folder named after the vehicle label. Feeder tests call
 * PushAsync with display task data and tunnel records that share the display's user name, and a
 * tunnel that is down leaves the display unwritten. Generator tests call the generator directly.
 * Because the realtime state and stores are shared by the whole collection, OnRouteAsync puts them
 * back and refreshes again in a finally block.
 */
using System.Collections.Frozen;
using System.Globalization;
using System.Text;
using Microsoft.Extensions.Configuration;
using MQTTnet;
using Npgsql;
using Prireto.Evnolia.Services.API.Domain;
using Prireto.Evnolia.Services.API.Interfaces;
using Prireto.Evnolia.Services.API.Services.AppCode.Builder;
using Prireto.Integration.Fortigate.Domain;
using Prireto.Integration.GTFS.DataAccess.Domain;
using Prireto.Integration.GTFS.DataAccess.Interfaces;
using Prireto.Integration.GTFS.DataAccess.Services;
using Prireto.Integration.GTFS.Domain;
using Prireto.Integration.MQTT.Interfaces;

namespace Prireto.Evnolia.Tests;

/// <summary>
/// AVMS payloads generated into a temporary working directory per test and pushed over SFTP (as "root" on port 22, with
/// the operator's device password) to the display at the devices' address, where the device stand-in keeps them in its
/// sandbox; the next stop announcement is published on the display's broker (the local one listens there too).
/// </summary>
[Collection(HostCollection.Name)]
public class AvmsTests(HostFixture host) : IDisposable
{
    /// <summary>
    /// Hex id for this test instance, since xUnit creates a new instance per test. It is woven into
    /// labels, user names, GTFS keys and stop names, so tests sharing the host and database do not
    /// collide.
    /// </summary>
    private readonly string _id = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Fresh temp directory for each test instance. Dispose deletes it recursively, together with
    /// every payload generated in it.
    /// </summary>
    private readonly string _workingDir = Directory.CreateTempSubdirectory("evnolia-avms-").FullName;

    public void Dispose() => Directory.Delete(_workingDir, true);

    /// <summary>
    /// The user name equals the one Tunnel builds, so PushAsync can pair the display with its
    /// tunnel. The password is read from the host's operator settings. Next-stop TTS is on with an
    /// English "Next stop" pre-text, which the announcement test expects in front of the stop name.
    /// </summary>
    private AvmsDeviceTaskData Display(string vehicleLabel) => new()
    {
        OperatorKey = "VIA",
        VehicleLabel = vehicleLabel,
        TargetDeviceUserName = $"VIA-{_id}-1",
        WorkingDir = _workingDir,
        Password = host.Get<IOperatorInfoSettingsProvider>().Get().DefaultDevicePassword,
        PlayNextStopTts = true,
        NextStopTtsData = [new() { PreText = "Next stop", Language = "en" }]
    };

    /// <summary>
    /// ProxyStatus is the value the push tests vary ("up" or "down"). The destination subnet is the
    /// address the device listens on.
    /// </summary>
    private VPNConnection Tunnel(string status) => new() { NormalizedUser = $"VIA-{_id}-1", ProxyStatus = status, ProxyDestSubNet = "127.0.0.2" };

    /// <summary>
    /// Sorted file names in the vehicle's payload folder, so expected lists can be written
    /// alphabetically. When the folder was never created it returns an empty array, so a skipped
    /// push can be asserted with Assert.Empty instead of throwing on a missing directory.
    /// </summary>
    private string[] Files(string vehicleLabel) =>
        Directory.Exists(Path.Combine(_workingDir, vehicleLabel))
            ? Directory.GetFiles(Path.Combine(_workingDir, vehicleLabel)).Select(Path.GetFileName).Order().ToArray()!
            : [];

    /// <summary>
    /// Opens and disposes one connection per call on the "Gtfs" connection string. All statements
    /// passed in one string run as a single batch.
    /// </summary>
    private async Task SqlAsync(string sql)
    {
        await using var connection = new NpgsqlConnection(host.Get<IConfiguration>().GetConnectionString("Gtfs"));
        await connection.OpenAsync();
        await using var command = new NpgsqlCommand(sql, connection);
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>Vehicle <c>bus-{id}</c> on a trip from stop Main{id} to stop Market{id}, due at both within minutes.</summary>
    private async Task OnRouteAsync(Func<string, Task> test, string status = "InTransitTo")
    {
        // The GTFS ids share the avms- prefix and the stops add -a and -b. The vehicle label is
        // separate because it keys the realtime vehicle position.
        var id = $"avms-{_id}";
        var label = $"bus-{_id}";
        // Builds one route and one trip over two stops: Main at sequence 1, exactly where the
        // vehicle stands, then Market at sequence 2. The scheduled times span the whole day and
        // the calendar row enables all seven weekdays, so the trip is in service whenever the test
        // runs.
        await SqlAsync($"""
            INSERT INTO gtfs.agency (agency_id, agency_name, agency_timezone) VALUES ('{id}', 'Test Transit', 'America/Chicago');
            INSERT INTO gtfs.routes (route_id, agency_id, route_short_name, route_long_name, route_type) VALUES ('{id}', '{id}', '1', 'Main Line', 3);
            INSERT INTO gtfs.stops (stop_id, stop_name, stop_lat, stop_lon) VALUES ('{id}-a', 'Main{_id}', 29.42, -98.49), ('{id}-b', 'Market{_id}', 29.43, -98.48);
            INSERT INTO gtfs.trips (trip_id, route_id, service_id, shape_id) VALUES ('{id}', '{id}', '{id}', '{id}');
            INSERT INTO gtfs.stop_times (trip_id, stop_sequence, stop_id, arrival_time, departure_time)
            VALUES ('{id}', 1, '{id}-a', '00:00', '00:00'), ('{id}', 2, '{id}-b', '23:59', '23:59');
            INSERT INTO gtfs.shapes VALUES ('{id}', 1, 29.42, -98.49), ('{id}', 2, 29.43, -98.48);
            INSERT INTO gtfs.calendar VALUES ('{id}', true, true, true, true, true, true, true, '2025-01-01', '2035-12-31');
            """);
        // The current dictionaries are captured first so the finally block can restore them for
        // other tests in the collection.
        var realtime = host.Get<GtfsRealtimeState>();
        var (positions, updates) = (realtime.VehiclePositions, realtime.TripUpdatesByTrip);
        // Realtime times are Unix seconds relative to now. Stop 1 arrives at now+120 and departs
        // at now+150; stop 2 arrives at now+420. That makes Main the next stop, which the
        // announcement test asserts.
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // A single vehicle keyed by label, on this trip and at stop a's coordinates. CurrentStatus
        // comes from the parameter, so a test passing "StoppedAt" puts the vehicle at that stop.
        realtime.VehiclePositions = new Dictionary<string, MTVehiclePosition>
        {
            [label] = new() { LabelDisplay = label, Label = label, TripId = id, TripRouteId = id, Latitude = 29.42, Longitude = -98.49, CurrentStatus = status, Timestamp = now }
        }.ToFrozenDictionary();
        realtime.TripUpdatesByTrip = new Dictionary<string, MTTripUpdate>
        {
            [id] = new() { Id = id, ScheduleRelationship = "Scheduled", StopTimeUpdates =
            [
                new() { StopSequence = 1, ScheduleRelationship = "Scheduled", Arrival = new() { Time = now + 120 }, Departure = new() { Time = now + 150 } },
                new() { StopSequence = 2, ScheduleRelationship = "Scheduled", Arrival = new() { Time = now + 420 }, Departure = new() { Time = now + 450 } }
            ] }
        }.ToFrozenDictionary();
        try
        {
            // Both stores are reloaded after the inserts so the new trip is loaded before the test
            // body runs.
            await host.Get<IGtfsStaticStore>().RefreshAsync([], hasNdovInfo: false);
            host.Get<IGtfsApiStore>().Refresh();
            await test(label);
        }
        finally
        {
            (realtime.VehiclePositions, realtime.TripUpdatesByTrip) = (positions, updates);
            // Deletes every row inserted above by its ids, then refreshes both stores again so
            // later tests do not see this trip.
            await SqlAsync($"""
                DELETE FROM gtfs.agency WHERE agency_id = '{id}'; DELETE FROM gtfs.routes WHERE route_id = '{id}';
                DELETE FROM gtfs.stops WHERE stop_id LIKE '{id}-%'; DELETE FROM gtfs.trips WHERE trip_id = '{id}';
                DELETE FROM gtfs.stop_times WHERE trip_id = '{id}'; DELETE FROM gtfs.shapes WHERE shape_id = '{id}';
                DELETE FROM gtfs.calendar WHERE service_id = '{id}';
                """);
            await host.Get<IGtfsStaticStore>().RefreshAsync([], hasNdovInfo: false);
            host.Get<IGtfsApiStore>().Refresh();
        }
    }

    [Fact]
    public Task Push_writes_the_payloads_of_the_train_an_LRV_runs_in_and_announces_its_next_stop() => OnRouteAsync(async label =>
    {
        // Messages arrive on the MQTT client's threads, so the list is locked both here and in the
        // assertion.
        var announcements = new List<string>();
        using var broker = host.Get<IMqttClientProvider>().CreateClient();
        broker.ApplicationMessageReceivedAsync += args =>
        {
            lock (announcements) announcements.Add(Encoding.UTF8.GetString(args.ApplicationMessage.Payload));
            return Task.CompletedTask;
        };
        // Connects and subscribes to the next-stop topic before pushing, so the announcement
        // published during the push is not missed.
        await broker.ConnectAsync(new MqttClientOptionsBuilder().WithTcpServer("127.0.0.1").Build());
        await broker.SubscribeAsync("tts/cmd/next_stop");

        // The display's vehicle label is the LRV label, and the map sends that label to the bus on
        // route. The payloads are therefore expected under the bus label, not the LRV one.
        await host.Get<IAvmsFeederServices>().PushAsync([Display($"lrv-{_id}")], [Tunnel("up")], new Dictionary<string, string> { [$"lrv-{_id}"] = label }, default);

        // A vehicle on route gets all seven payloads, while the off-route test below gets only
        // two.
        Assert.Equal(["GnssLocationDelivery.xml", "JourneyMonitoringDelivery.xml", "PatternMonitoringDelivery.xml", "PlannedPatternDelivery.xml",
            "RunMonitoringDelivery.xml", "VehicleMonitoringDelivery.xml", "VehicleToIpDelivery.xml"], Files(label));
        Assert.Contains($"<StopPointName>Market{_id}</StopPointName>", File.ReadAllText(Path.Combine(_workingDir, label, "PlannedPatternDelivery.xml")));
        // The same content must also be in the device sandbox, which shows the file was uploaded
        // and not only generated.
        Assert.Contains($"<StopPointName>Market{_id}</StopPointName>", File.ReadAllText("/tmp/evnolia-device/opt/mnp/swf/PlannedPatternDelivery.xml"));
        // Fixed wait so the published announcement can be delivered before asserting.
        await Task.Delay(500);
        // The announcement text is the pre-text, a space, the next stop's name and a period.
        lock (announcements) Assert.Contains(announcements, x => x.Contains($"\"txt\": \"Next stop Main{_id}.\""));
        await broker.DisconnectAsync();
    });

    [Fact]
    public Task Vehicle_stopped_at_its_stop_is_at_the_stop_in_the_monitoring_payloads() => OnRouteAsync(label =>
    {
        // Generates without pushing. The "StoppedAt" status passed below becomes the vehicle's
        // CurrentStatus.
        Assert.True(host.Get<IAvmsGeneratorServices>().GenerateAvmsXmlFilesByVehicleLabel(label, _workingDir).IsSuccess);

        Assert.Contains("<VehicleAtStop>true</VehicleAtStop>", File.ReadAllText(Path.Combine(_workingDir, label, "VehicleMonitoringDelivery.xml")));
        Assert.Contains("<VehicleAtStop>true</VehicleAtStop>", File.ReadAllText(Path.Combine(_workingDir, label, "PatternMonitoringDelivery.xml")));
        return Task.CompletedTask;
    }, "StoppedAt");

    [Fact]
    public void Map_data_coordinates_keep_the_decimal_point_under_a_culture_with_a_decimal_comma()
    {
        var culture = CultureInfo.CurrentCulture;
        // Dutch culture formats doubles with a decimal comma, which would garble the
        // comma-separated "lat,lon" pairs the builder emits.
        CultureInfo.CurrentCulture = new CultureInfo("nl-NL");
        try
        {
            var mapData = MapDataBuilder.BuildUsingGtfs([new StopMonitoringDto { StopLatitude = 29.42, StopLongitude = -98.49, PositionLatitude = 29.425, PositionLongitude = -98.485 }])!;

            // VecCoordinate is taken from the vehicle position and StopCoordinate from the stop,
            // each written as latitude, comma, longitude.
            Assert.Equal(("29.425,-98.485", "29.42,-98.49"), (mapData.VecCoordinate, Assert.Single(mapData.StopPoint).StopCoordinate));
        }
        finally
        {
            // Restores the culture so later code on this thread is unaffected.
            CultureInfo.CurrentCulture = culture;
        }
    }

    [Fact]
    public async Task Push_to_a_vehicle_off_route_writes_the_payloads_without_stops()
    {
        // With no label map and a label that has no realtime position, only two payloads are
        // written, and the planned pattern holds no stops.
        await host.Get<IAvmsFeederServices>().PushAsync([Display($"parked-{_id}")], [Tunnel("up")], null, default);

        Assert.Equal(["JourneyMonitoringDelivery.xml", "PlannedPatternDelivery.xml"], Files($"parked-{_id}"));
        Assert.DoesNotContain("<PatternStop>", File.ReadAllText(Path.Combine(_workingDir, $"parked-{_id}", "PlannedPatternDelivery.xml")));
    }

    [Fact]
    public async Task Push_skips_a_display_whose_tunnel_is_down()
    {
        // A tunnel reported down means the display is skipped, so its folder is never created.
        await host.Get<IAvmsFeederServices>().PushAsync([Display($"parked-{_id}")], [Tunnel("down")], null, default);

        Assert.Empty(Files($"parked-{_id}"));
    }

    [Fact]
    public void Generating_for_a_vehicle_without_stop_monitoring_fails()
    {
        // An unknown label makes the response fail without creating the vehicle's folder.
        var response = host.Get<IAvmsGeneratorServices>().GenerateAvmsXmlFilesByVehicleLabel($"unknown-{_id}", _workingDir);

        Assert.False(response.IsSuccess);
        Assert.Empty(Files($"unknown-{_id}"));
    }

    [Fact]
    public void Payload_file_whose_projection_did_not_change_is_not_rewritten()
    {
        var generator = host.Get<IAvmsGeneratorServices>();
        // Generates once, then overwrites the planned pattern by hand. Generating again from
        // unchanged data must leave "kept" in place, which shows the skip is decided from the
        // generated content and not from the file on disk.
        generator.GenerateDummyAvmsXmlFilesByVehicleLabel($"parked-{_id}", _workingDir);
        var path = Path.Combine(_workingDir, $"parked-{_id}", "PlannedPatternDelivery.xml");
        File.WriteAllText(path, "kept");

        generator.GenerateDummyAvmsXmlFilesByVehicleLabel($"parked-{_id}", _workingDir);

        Assert.Equal("kept", File.ReadAllText(path));
    }
}
