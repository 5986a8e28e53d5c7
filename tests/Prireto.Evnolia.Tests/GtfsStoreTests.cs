/*
 * Tests the GTFS static store and the realtime data layered on it, against the gtfs schema of the
 * shared host. WriteFeedAsync inserts a small feed with raw SQL under a fresh id prefix. A test
 * then refreshes IGtfsStaticStore, queries IGtfsApiStore or IModifiedJourneyStore, and removes the
 * rows in a finally block with RemoveFeedAsync. WithRealtimeAsync also saves the four realtime
 * collections of the GtfsRealtimeState singleton, lets the test replace them, and then restores
 * them. It refreshes both stores again at the end, so later tests start from the state they had
 * before.
 */
using System.Collections.Frozen;
using Microsoft.Extensions.Configuration;
using Npgsql;
using Prireto.Evnolia.Services.API.Interfaces;
using Prireto.Integration.GTFS.DataAccess.Domain;
using Prireto.Integration.GTFS.DataAccess.Interfaces;
using Prireto.Integration.GTFS.DataAccess.PostgreSQL.Interfaces;
using Prireto.Integration.GTFS.DataAccess.Services;
using Prireto.Integration.GTFS.Domain;
using TransitRealtime;

namespace Prireto.Evnolia.Tests;

/// <summary>The static GTFS store over the gtfs schema, on a tiny feed with unique ids each test removes.</summary>
[Collection(HostCollection.Name)]
public class GtfsStoreTests(HostFixture host)
{
    /// <summary>
    /// Sends the whole SQL text as one command on a connection of its own, apart from the store's
    /// contexts, so the rows are committed before the caller refreshes the store.
    /// </summary>
    private async Task ExecuteAsync(string sql)
    {
        // Opening a read context applies the schema first.
        await (await host.Get<IGTFSDataReadContextFactory>().CreateAsync()).DisposeAsync();
        // The connection string comes from the host's own configuration, so the rows go to the
        // database the store reads.
        await using var connection = new NpgsqlConnection(host.Get<IConfiguration>().GetConnectionString("Gtfs"));
        await connection.OpenAsync();
        await using var command = new NpgsqlCommand(sql, connection);
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>Two routes of one agency from stop a to stop b, running on weekdays of 2025-2030.</summary>
    private async Task<string> WriteFeedAsync()
    {
        // The "N" format gives 32 hex digits with no hyphens. Every row id starts with this
        // prefix, so the rows cannot clash with other data and can be found again for removal.
        var id = $"gtfs-test-{Guid.NewGuid():N}";
        // Trip t1 on route r1 leaves a at 08:00 and reaches b at 08:05 along shape id. Trip t2 on
        // route r2 leaves a at 08:10 and has no shape. The shapes and calendar inserts give no
        // column list, so they depend on the column order of those tables.
        await ExecuteAsync($"""
            INSERT INTO gtfs.agency (agency_id, agency_name, agency_timezone) VALUES ('{id}', 'Test Transit', 'America/Chicago');
            INSERT INTO gtfs.routes (route_id, agency_id, route_short_name, route_long_name, route_type)
            VALUES ('{id}-r1', '{id}', '1', 'Main Str. Line', 3), ('{id}-r2', '{id}', '2', 'Market Str. Line', 3);
            INSERT INTO gtfs.stops (stop_id, stop_name, stop_lat, stop_lon)
            VALUES ('{id}-a', 'Main', 29.42, -98.49), ('{id}-b', 'Market', 29.43, -98.48);
            INSERT INTO gtfs.trips (trip_id, route_id, service_id, shape_id)
            VALUES ('{id}-t1', '{id}-r1', '{id}', '{id}'), ('{id}-t2', '{id}-r2', '{id}', NULL);
            INSERT INTO gtfs.stop_times (trip_id, stop_sequence, stop_id, arrival_time, departure_time)
            VALUES ('{id}-t1', 1, '{id}-a', '08:00', '08:00'), ('{id}-t1', 2, '{id}-b', '08:05', '08:05'),
                   ('{id}-t2', 1, '{id}-a', '08:10', '08:10'), ('{id}-t2', 2, '{id}-b', '08:20', '08:20');
            INSERT INTO gtfs.shapes VALUES ('{id}', 1, 29.42, -98.49), ('{id}', 2, 29.43, -98.48);
            INSERT INTO gtfs.calendar VALUES ('{id}', true, true, true, true, true, false, false, '2025-01-01', '2030-12-31');
            """);
        // The caller builds every id from this prefix and passes it back to RemoveFeedAsync.
        return id;
    }

    /// <summary>
    /// Deletes by the keys WriteFeedAsync used: exact ids for agency, routes, trips, shapes and
    /// calendar, and the pattern id-% for stops and stop_times. The prefix holds no % or _, so LIKE
    /// matches it only literally.
    /// </summary>
    private Task RemoveFeedAsync(string id) => ExecuteAsync($"""
        DELETE FROM gtfs.agency WHERE agency_id = '{id}';
        DELETE FROM gtfs.routes WHERE agency_id = '{id}';
        DELETE FROM gtfs.stops WHERE stop_id LIKE '{id}-%';
        DELETE FROM gtfs.trips WHERE service_id = '{id}';
        DELETE FROM gtfs.stop_times WHERE trip_id LIKE '{id}-%';
        DELETE FROM gtfs.shapes WHERE shape_id = '{id}';
        DELETE FROM gtfs.calendar WHERE service_id = '{id}';
        """);

    /// <summary>
    /// A rider on route r1 at stop a at 08:02 can change to t2 on r2 at 08:10. The lexicon rule
    /// turns "Market Str. Line" into "Market Street Line", and r1's own trip is not among the
    /// results.
    /// </summary>
    [Fact]
    public async Task Refreshed_feed_gives_the_connection_of_the_other_route_at_the_stop()
    {
        var id = await WriteFeedAsync();
        try
        {
            await host.Get<IGtfsStaticStore>().RefreshAsync([new LexiconRule("Route", "Str.", "Street")], hasNdovInfo: false);

            // new TimeSpan(8, 2, 0) is 08:02, which lies between t1's 08:00 and t2's 08:10
            // departures from stop a.
            var connections = await host.Get<IGtfsApiStore>().GetConnectionRoutesAsync($"{id}-r1", $"{id}-a", new TimeSpan(8, 2, 0), false);

            // Assert.Single fails on zero or several connections. The tuple compares all five
            // fields at once, so a failure shows every one of them.
            var connection = Assert.Single(connections);
            Assert.Equal(($"{id}-r2", "Test Transit", "Market Street Line", $"{id}-t2", new TimeOnly(8, 10)),
                (connection.RouteId, connection.AgencyName, connection.RouteLongName, connection.TripId, connection.AimedDepartureTime));
        }
        finally
        {
            // Runs even when an assertion fails, so no feed rows are left behind.
            await RemoveFeedAsync(id);
        }
    }

    [Fact]
    public async Task Connections_of_a_route_the_store_does_not_know_are_none()
    {
        // The route id is new on each run, so the store cannot know it and must return an empty
        // list.
        Assert.Empty(await host.Get<IGtfsApiStore>().GetConnectionRoutesAsync($"no-route-{Guid.NewGuid():N}", "no-stop", TimeSpan.Zero, false));
    }

    /// <summary>Runs <paramref name="test"/> on the refreshed feed with the realtime state it sets, which is restored after.</summary>
    private async Task WithRealtimeAsync(Func<string, GtfsRealtimeState, Task> test)
    {
        var id = await WriteFeedAsync();
        var realtime = host.Get<GtfsRealtimeState>();
        // Holds the current references of the four properties. The tests assign new dictionaries
        // rather than changing these, so putting the references back undoes them.
        var (positions, updates, modifications, shapes) = (realtime.VehiclePositions, realtime.TripUpdatesByTrip, realtime.TripModifications, realtime.Shapes);
        try
        {
            // An empty rule list renames nothing.
            await host.Get<IGtfsStaticStore>().RefreshAsync([], hasNdovInfo: false);
            await test(id, realtime);
        }
        finally
        {
            (realtime.VehiclePositions, realtime.TripUpdatesByTrip, realtime.TripModifications, realtime.Shapes) = (positions, updates, modifications, shapes);
            // The rows are deleted before the refresh below, so the store no longer holds this
            // feed afterwards. The API store is refreshed last, from the realtime state just
            // restored.
            await RemoveFeedAsync(id);
            await host.Get<IGtfsStaticStore>().RefreshAsync([], hasNdovInfo: false);
            host.Get<IGtfsApiStore>().Refresh();
        }
    }

    /// <summary>
    /// A modification starts at stop sequence 1 with a propagated delay of 60. Its replacement stop
    /// id-x is not a stop of the feed, and the test expects delays 0 at stop a and 60 at stop b.
    /// </summary>
    [Fact]
    public Task Stops_after_a_modification_get_its_delay_when_its_replacement_stop_is_unknown() => WithRealtimeAsync((id, realtime) =>
    {
        var modification = new Modification
        {
            StartStopSelector = new StopSelector { StopSequence = 1 }, PropagatedModificationDelay = 60, ReplacementStops = { new ReplacementStop { StopId = $"{id}-x" } }
        };
        // Keyed by id, which the trip update below uses as its ModificationsId. It selects t1 and
        // names shape id.
        realtime.TripModifications = new Dictionary<string, TripModifications>
        {
            [id] = new() { SelectedTrips = { new TripModifications.Types.SelectedTrips { TripIds = { $"{id}-t1" }, ShapeId = id } }, Modifications = { modification } }
        }.ToFrozenDictionary();
        // The realtime shape is stored under the same key as the modification's ShapeId.
        realtime.Shapes = new Dictionary<string, ShapePoint[]> { [id] = [new(29.42, -98.49)] }.ToFrozenDictionary();
        // Links trip t1 to the modification through ModificationsId and AffectedTripId.
        realtime.TripUpdatesByTrip = new Dictionary<string, MTTripUpdate>
        {
            [$"{id}-t1"] = new() { ModifiedTrip = new() { ModificationsId = id, AffectedTripId = $"{id}-t1" } }
        }.ToFrozenDictionary();
        var journeys = host.Get<IModifiedJourneyStore>();

        // Must follow all three assignments above, since the journeys are built from the state
        // they set.
        journeys.Refresh();

        // Delays of t1's stops in stop order: 0 for a at sequence 1, 60 for b at sequence 2.
        Assert.Equal([0, 60], journeys.JourneysByTripId[$"{id}-t1"].Stops.Select(x => x.PropagatedDelay));
        return Task.CompletedTask;
    });

    [Fact]
    public Task Position_far_from_a_glitch_is_taken_once_the_vehicle_could_have_got_there() => WithRealtimeAsync((id, realtime) =>
    {
        var store = host.Get<IGtfsApiStore>();
        // The three reports are 29.15 at now-600, then 29.42 at now-200 and 29.42 at now. The
        // expected results keep 29.15 after the second report and take 29.42 at the third.
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // Replaces the realtime positions with one vehicle at the given latitude and time,
        // refreshes the API store, and returns the latitude it reports for that label.
        double Refreshed(double latitude, long timestamp)
        {
            realtime.VehiclePositions = new Dictionary<string, MTVehiclePosition>
            {
                [id] = new() { LabelDisplay = id, Label = id, TripId = $"{id}-t1", Latitude = latitude, Longitude = -98.49, Timestamp = timestamp }
            }.ToFrozenDictionary();
            store.Refresh();
            // Single fails if the label is missing or appears twice; the label is this test's
            // unique id.
            return store.VehiclePositions.Single(x => x.VehicleLabel == id).Location.Latitude;
        }

        // The glitch lies 30 km south: 75 m/s away 400 s after it, 50 m/s away 600 s after it.
        Assert.Equal([29.15, 29.15, 29.42], new[] { (29.15, now - 600), (29.42, now - 200), (29.42, now) }.Select(x => Refreshed(x.Item1, x.Item2)).ToArray());
        return Task.CompletedTask;
    });
}
