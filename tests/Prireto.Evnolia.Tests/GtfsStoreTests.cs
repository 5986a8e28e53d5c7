using Microsoft.Extensions.Configuration;
using Npgsql;
using Prireto.Evnolia.Services.API.Interfaces;
using Prireto.Integration.GTFS.DataAccess.Interfaces;
using Prireto.Integration.GTFS.DataAccess.PostgreSQL.Interfaces;
using Prireto.Integration.GTFS.Domain;

namespace Prireto.Evnolia.Tests;

/// <summary>The static GTFS store over the gtfs schema, on a tiny feed with unique ids each test removes.</summary>
[Collection(HostCollection.Name)]
public class GtfsStoreTests(HostFixture host)
{
    private async Task ExecuteAsync(string sql)
    {
        // Opening a read context applies the schema first.
        await (await host.Get<IGTFSDataReadContextFactory>().CreateAsync()).DisposeAsync();
        await using var connection = new NpgsqlConnection(host.Get<IConfiguration>().GetConnectionString("Gtfs"));
        await connection.OpenAsync();
        await using var command = new NpgsqlCommand(sql, connection);
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>Two routes of one agency from stop a to stop b, running on weekdays of 2025-2030.</summary>
    private async Task<string> WriteFeedAsync()
    {
        var id = $"gtfs-test-{Guid.NewGuid():N}";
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
        return id;
    }

    private Task RemoveFeedAsync(string id) => ExecuteAsync($"""
        DELETE FROM gtfs.agency WHERE agency_id = '{id}';
        DELETE FROM gtfs.routes WHERE agency_id = '{id}';
        DELETE FROM gtfs.stops WHERE stop_id LIKE '{id}-%';
        DELETE FROM gtfs.trips WHERE service_id = '{id}';
        DELETE FROM gtfs.stop_times WHERE trip_id LIKE '{id}-%';
        DELETE FROM gtfs.shapes WHERE shape_id = '{id}';
        DELETE FROM gtfs.calendar WHERE service_id = '{id}';
        """);

    [Fact]
    public async Task Refreshed_feed_gives_the_connection_of_the_other_route_at_the_stop()
    {
        var id = await WriteFeedAsync();
        try
        {
            await host.Get<IGtfsStaticStore>().RefreshAsync([new LexiconRule("Route", "Str.", "Street")], hasNdovInfo: false);

            var connections = await host.Get<IGtfsApiStore>().GetConnectionRoutesAsync($"{id}-r1", $"{id}-a", new TimeSpan(8, 2, 0), false);

            var connection = Assert.Single(connections);
            Assert.Equal(($"{id}-r2", "Test Transit", "Market Street Line", $"{id}-t2", new TimeOnly(8, 10)),
                (connection.RouteId, connection.AgencyName, connection.RouteLongName, connection.TripId, connection.AimedDepartureTime));
        }
        finally
        {
            await RemoveFeedAsync(id);
        }
    }
}
