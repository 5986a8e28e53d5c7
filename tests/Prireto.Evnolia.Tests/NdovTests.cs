/*
 * Integration tests that drive the NDOV services of the shared host against the sample timetable
 * and against KV6 vehicle messages inserted straight into PostgreSQL. Each instance draws its own
 * vehicle number, so the rows it adds to ndov.vehicle_messages are its own, and DisposeAsync
 * deletes them by that number. InitializeAsync runs the import task unforced before every test, so
 * the timetable is present whichever test runs first. Tests that change shared state (settings,
 * the KV6 feed file, the TZ variable) put it back in finally blocks, because later tests use the
 * same host. The scheduler tests trigger Quartz jobs by key and then poll the database for the
 * result.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Prireto.Common.Core.Enums;
using Prireto.Common.Scheduler.Interfaces;
using Prireto.Evnolia.DataAccess.Domain.Asset;
using Prireto.Evnolia.DataAccess.PostgreSQL.Interfaces;
using Prireto.Evnolia.Services.API.Interfaces;
using Prireto.Evnolia.Services.API.Interfaces.Vehicle;
using Prireto.Evnolia.Services.API.Services;
using Prireto.Integration.NDOV.DataAccess.Interfaces;
using Prireto.Integration.NDOV.DataAccess.PostgreSQL.Interfaces;
using Prireto.Integration.NDOV.DataAccess.Tasks;
using Prireto.Integration.NDOV.Interfaces;
using Quartz;

namespace Prireto.Evnolia.Tests;

/// <summary>
/// NDOV over the sample timetable feed (stubs/www/ndov/kv1.zip: line 17001 runs trip ARR:17001:101 to Centrum over
/// stops 10001, 10002, 10003 at 08:00, 08:05, 08:10; line 17002 runs from 10002 to 10001 at 08:07 and 08:37), imported
/// before each test when not there yet, and the KV6 messages of a vehicle number of each test's own, removed after it.
/// The host's KV6 poller reads stubs/www/ndov/kv6.txt every 5 s.
/// </summary>
[Collection(HostCollection.Name)]
public class NdovTests(HostFixture host) : IAsyncLifetime
{
    /// <summary>
    /// Trip id built from the data owner, line and journey that MessageAsync writes into every
    /// message, so monitoring calls on this trip find the test's messages.
    /// </summary>
    private const string Trip = "ARR:17001:101";

    /// <summary>
    /// Next's upper bound is exclusive, so the number lies between 100,000,000 and int.MaxValue −
    /// 1. It keys both the inserted messages and their deletion, and _vehicle − 1 stays positive as
    /// a second vehicle number.
    /// </summary>
    private readonly int _vehicle = Random.Shared.Next(100_000_000, int.MaxValue);

    private INdovApiServices Api => host.Get<INdovApiServices>();

    private string Vehicle => _vehicle.ToString();

    /// <summary>
    /// Built fresh from host services on every access. With false the import is not forced: a feed
    /// that is already imported gives level Info and Value false, as
    /// Timetable_import_not_forced_leaves_a_feed_imported_already checks.
    /// </summary>
    private ImportTimeTableTask ImportTask =>
        new(host.Get<INdovServices>(), host.Get<INdovDataWriteServices>(), host.Get<ILoggerFactory>());

    /// <summary>
    /// Any level but Error passes, so both a first import and the Info answer for a feed already
    /// there let the test run.
    /// </summary>
    public async Task InitializeAsync() => Assert.NotEqual(ResponseLevel.Error, (await ImportTask.ExecuteAsync(false)).ResponseLevel);

    /// <summary>
    /// The number is passed as parameter $1, so only this instance's messages go.
    /// </summary>
    public Task DisposeAsync() => ExecuteAsync("DELETE FROM ndov.vehicle_messages WHERE vehicle_number = $1", _vehicle);

    /// <summary>
    /// Opens a new context for each call and disposes it after. The SQL uses PostgreSQL positional
    /// placeholders $1, $2, … matched to parameters in order.
    /// </summary>
    private async Task<int> ExecuteAsync(string sql, params object[] parameters)
    {
        await using var context = await host.Get<INdovDataContextFactory>().CreateAsync();
        return await context.ExecuteAsync(sql, parameters);
    }

    /// <summary>
    /// Reads column 0 of each row as T, then Single requires exactly one row. Pass only single-row
    /// queries, such as a count or the one timetable version.
    /// </summary>
    private async Task<T> ReadAsync<T>(string sql)
    {
        await using var context = await host.Get<INdovDataContextFactory>().CreateAsync();
        return (await context.ReadAsync(sql, r => r.GetFieldValue<T>(0))).Single();
    }

    /// <summary>A KV6 message of the test's vehicle on trip ARR:17001:101 of 2 March 2026 (UTC+1).</summary>
    private Task MessageAsync(string type, string stop, int punctuality, double latitude, DateTime recordedAt) => ExecuteAsync(
        """
        INSERT INTO ndov.vehicle_messages (data_owner_code, vehicle_number, message_type, line_planning_number, operating_day,
            journey_number, user_stop_code, punctuality, latitude, longitude, recorded_at)
        VALUES ('ARR', $1, $2, '17001', '2026-03-02', 101, $3, $4, $5, 5.11, $6)
        """, _vehicle, type, stop, punctuality, latitude, recordedAt);

    /// <summary>
    /// Polls up to 40 times, 250 ms apart, about 10 s in all. The condition is checked before each
    /// delay, so one that is already true costs no wait. On timeout it returns without failing, and
    /// the caller's next assertion reports the failure.
    /// </summary>
    private static async Task WaitForAsync(Func<Task<bool>> condition)
    {
        for (var attempt = 0; attempt < 40 && !await condition(); attempt++)
        {
            await Task.Delay(250);
        }
    }

    [Fact]
    public async Task Timetable_import_gives_the_lines_and_their_destinations()
    {
        // Unlike the unforced task in setup, the API import answers Value true although setup has
        // already imported the feed.
        Assert.True((await Api.ImportTimetableAsync()).Value);

        // Each route is formatted as "RouteId:RouteShortName", in the order the API returns: the
        // two sample lines.
        Assert.Equal(["17001:1", "17002:2"], (await Api.LoadRoutesAsync()).Select(x => $"{x.RouteId}:{x.RouteShortName}"));
        Assert.Equal("Station", Assert.Single(await Api.LoadRouteDestinationsAsync("17002")).DestinationName);
    }

    [Fact]
    public async Task Timetable_import_of_a_missing_feed_fails_and_keeps_the_timetable()
    {
        // The provider returns a settings object that is changed in place, so the host's services
        // see the new URL. The finally block restores it so later tests import normally.
        var settings = host.Get<INdovServicesSettingsProvider>().Get();
        var url = settings.TimetableUrl;
        settings.TimetableUrl = $"{url}.missing";
        try
        {
            Assert.False((await Api.ImportTimetableAsync()).IsSuccess);
        }
        finally
        {
            settings.TimetableUrl = url;
        }

        // Both routes still load after the failed import, so a feed that cannot be fetched leaves
        // the stored timetable as it was.
        Assert.Equal(2, (await Api.LoadRoutesAsync()).Count);
    }

    [Fact]
    public async Task Timetable_import_not_forced_leaves_a_feed_imported_already()
    {
        // Setup has already imported the feed, so this unforced run finds it in place.
        var response = await ImportTask.ExecuteAsync(false);

        Assert.Equal(ResponseLevel.Info, response.ResponseLevel);
        Assert.False(response.Value);
    }

    [Fact]
    public async Task Kv6_feed_message_reaches_the_vehicle_position_through_the_poller()
    {
        // Walks up from the test binaries to the first ancestor that holds stubs/www, the
        // directory behind the file server.
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(directory.FullName, "stubs", "www")))
        {
            directory = directory.Parent!;
        }

        var feed = Path.Combine(directory.FullName, "stubs", "www", "ndov", "kv6.txt");
        // The header line is kept so it can be written back with one record now and on its own
        // afterwards.
        var header = File.ReadLines(feed).First() + "\n";
        try
        {
            // One record with the same values MessageAsync would insert: this vehicle, stop 10001
            // and latitude 52.1234, stamped with the current UTC time in round-trip "O" format.
            await File.WriteAllTextAsync(feed, $"{header}ONROUTE|ARR|17001|2026-03-02|101|{Vehicle}|10001|0|52.1234|5.11|{DateTimeOffset.UtcNow:O}\n");

            // The poller reads the file every 5 s, so about 10 s of polling spans at least one of
            // its runs.
            await WaitForAsync(async () => (await Api.LoadVehiclePositionsAsync(Vehicle)).Count > 0);
            Assert.Equal(52.1234, Assert.Single(await Api.LoadVehiclePositionsAsync(Vehicle)).Location.Latitude);
        }
        finally
        {
            // Restoring the header alone leaves the feed without records for later tests.
            await File.WriteAllTextAsync(feed, header);
        }
    }

    [Fact]
    public async Task Trip_stops_and_stops_of_lines()
    {
        // The trip's stops in sequence order, each with the stop name from the sample feed.
        Assert.Equal(["10001:1:Station", "10002:2:Markt", "10003:3:Centrum"],
            (await Api.LoadTripStopInfosAsync(Trip)).Select(x => $"{x.StopId}:{x.StopSequence}:{x.StopName}"));
        Assert.Equal(["10002", "10001"], (await Api.LoadTripStopInfosByRouteAsync("17002")).Select(x => x.StopId));
        Assert.Equal(5, (await Api.LoadTripStopInfosByAllRoutesAsync()).Count);
    }

    [Fact]
    public async Task Vehicle_position_is_its_latest_one()
    {
        // Two messages a minute apart. The position must be the later ONROUTE one at latitude
        // 52.09, and there must be only one position for the vehicle.
        await MessageAsync("DEPARTURE", "10001", 0, 52.08, DateTime.UtcNow.AddMinutes(-2));
        await MessageAsync("ONROUTE", "10001", 0, 52.09, DateTime.UtcNow.AddMinutes(-1));

        Assert.Equal(52.09, Assert.Single(await Api.LoadVehiclePositionsAsync(Vehicle)).Location.Latitude);
    }

    [Fact]
    public async Task Monitoring_of_a_vehicle_that_left_the_first_stop_two_minutes_late()
    {
        // Punctuality 120 is the two minutes of lateness, given in seconds, for the DEPARTURE from
        // the first stop.
        await MessageAsync("DEPARTURE", "10001", 120, 52.09, DateTime.UtcNow);

        var stops = await Api.LoadStopMonitoringListAsync("ARR", Trip, Vehicle);
        // Stop 10001, already left, is dropped, so only the stops ahead remain.
        Assert.Equal(["10002", "10003"], stops.Select(x => x.StopId));
        Assert.Equal("IN_TRANSIT_TO", stops[0].CurrentStatus);
        // Planned 08:05 at stop 10002 plus the 120 s delay gives 08:07, in UTC+1 on the operating
        // day.
        Assert.Equal(new DateTimeOffset(2026, 3, 2, 8, 7, 0, TimeSpan.FromHours(1)), stops[0].ExpectedArrivalDate);
        Assert.Equal(["Centrum", "Centrum", "Centrum"], (await Api.LoadVehicleMonitoringConnectionsAsync("ARR", Trip, Vehicle)).Select(x => x.DestinationName));
        // The "!" is there because the journey can be null, as it is for a vehicle without
        // messages. Only stop 10001 counts as passed.
        Assert.Equal([true, false, false], (await Api.LoadShapeJourneyStopAsync("17001", Vehicle))!.Stops.Select(x => x.HasPassed));
    }

    [Fact]
    public async Task Monitoring_of_a_vehicle_standing_at_a_stop_keeps_that_stop()
    {
        // An ARRIVAL at 10002 places the vehicle at that stop.
        await MessageAsync("ARRIVAL", "10002", 0, 52.09, DateTime.UtcNow);

        // The stop the vehicle stands at stays in the list as INCOMING_AT, and 10003 after it has
        // an empty status.
        Assert.Equal(["10002:INCOMING_AT", "10003:"], (await Api.LoadStopMonitoringListAsync("ARR", Trip, Vehicle)).Select(x => $"{x.StopId}:{x.CurrentStatus}"));
        // The optional stop argument narrows the list to that one stop.
        Assert.Equal("10003", Assert.Single(await Api.LoadStopMonitoringListAsync("ARR", Trip, Vehicle, "10003")).StopId);
    }

    [Fact]
    public async Task Journey_of_a_vehicle_without_messages_is_null()
    {
        // A freshly drawn vehicle number has no messages, so there is no journey to shape.
        Assert.Null(await Api.LoadShapeJourneyStopAsync("17001", Vehicle));
    }

    [Fact]
    public async Task Connections_are_the_first_departures_of_the_other_lines()
    {
        var connection = Assert.Single(await Api.LoadConnectionRoutesAsync("10002", "17001", new TimeSpan(8, 5, 0)));

        // The 08:07 trip, not the later 08:37 one, so only the first departure of each other line
        // counts.
        Assert.Equal(("ARR:17002:201", "Station", new TimeSpan(8, 7, 0)), (connection.TripId, connection.DestinationName, connection.AimedDepartureTime));
    }

    [Fact]
    public async Task Ndov_status_of_vehicles_with_messages()
    {
        // 07:10 UTC, which is 08:10 in the feed's UTC+1.
        var online = new DateTime(2026, 3, 2, 7, 10, 0, DateTimeKind.Utc);
        await MessageAsync("ONROUTE", "10002", 0, 52.09, online);
        // An END message five minutes later, at 07:15 UTC; the status reports it as the last
        // offline time.
        await MessageAsync("END", "10003", 0, 52.09, online.AddMinutes(5));
        // A second asset vehicle with no messages, which the statuses must leave out.
        var otherVehicle = (_vehicle - 1).ToString();
        // Both vehicles are stored as assets of a new asset type. The type is saved first so its
        // generated Id is available for the vehicles.
        await using var context = host.Get<IEvnoliaAssetDataContextFactory>().Create();
        var assetType = new AssetTypeDto { Class = "Bus", Type = $"BUS-{_vehicle}", ConfigId = 1 };
        context.AssetTypes.Add(assetType);
        await context.SaveChangesAsync();
        context.Vehicles.AddRange(new VehicleDto { Id = Vehicle, Name = Vehicle, AssetTypeId = assetType.Id },
            new VehicleDto { Id = otherVehicle, Name = otherVehicle, AssetTypeId = assetType.Id });
        await context.SaveChangesAsync();
        try
        {
            var statuses = (await host.Get<IVehicleNdovStatusServices>().LoadAllAsync()).Value;

            var status = Assert.Single(statuses, x => x.VehicleNo == Vehicle);
            // The times come back as strings without offset, holding the UTC values that were
            // inserted.
            Assert.Equal(("2026-03-02T07:10:00", "2026-03-02T07:15:00"), (status.LastNdovOnline, status.LastNdovOffline));
            Assert.DoesNotContain(statuses, x => x.VehicleNo == otherVehicle);

            // A message of a moment ago makes it online, also on a server whose zone is not UTC
            await MessageAsync("ONROUTE", "10003", 0, 52.09, DateTime.UtcNow.AddSeconds(-10));
            // TZ is saved to be restored later. ClearCachedData drops the cached local zone so
            // TimeZoneInfo.Local is read again from TZ on platforms that use it, such as Linux.
            var zone = Environment.GetEnvironmentVariable("TZ");
            Environment.SetEnvironmentVariable("TZ", "Asia/Tokyo");
            TimeZoneInfo.ClearCachedData();
            try
            {
                statuses = (await host.Get<IVehicleNdovStatusServices>().LoadAllAsync()).Value;
            }
            finally
            {
                // Setting null removes TZ if it was unset before. Clearing the cache again gives
                // later tests the server's real local zone.
                Environment.SetEnvironmentVariable("TZ", zone);
                TimeZoneInfo.ClearCachedData();
            }

            // Checked on the statuses loaded while the local zone was Asia/Tokyo, so the
            // 10-second-old UTC message is weighed correctly in a zone nine hours off.
            Assert.Equal(60, Assert.Single(statuses, x => x.VehicleNo == Vehicle).NdovState);
        }
        finally
        {
            // ExecuteDeleteAsync deletes directly in the database. The vehicles go first because
            // they reference the asset type.
            await context.Vehicles.Where(x => x.AssetTypeId == assetType.Id).ExecuteDeleteAsync();
            await context.AssetTypes.Where(x => x.Id == assetType.Id).ExecuteDeleteAsync();
        }
    }

    [Fact]
    public async Task Scheduled_timetable_job_imports_a_changed_feed_and_no_avms_job_runs()
    {
        // The scheduler is looked up by the name "NdovTests".
        var scheduler = host.Get<ISchedulerProviderService>().GetScheduler(nameof(NdovTests));
        Assert.False(await scheduler.CheckExists(new JobKey("SendNdovAvmsPayloadJob", "main")));
        // No WHERE clause is needed: the table holds a single row, which ReadAsync's Single also
        // requires. The job has run once the feed's own version replaces "changed".
        await ExecuteAsync("UPDATE ndov.timetable SET version = 'changed'");

        await scheduler.TriggerJob(new JobKey("NdovTimetableJob", "main"));

        await WaitForAsync(async () => await ReadAsync<string>("SELECT version FROM ndov.timetable") != "changed");
        Assert.NotEqual("changed", await ReadAsync<string>("SELECT version FROM ndov.timetable"));
    }

    [Fact]
    public async Task Scheduled_cleanup_job_removes_old_vehicle_messages()
    {
        // One message eight days old and one current. The cleanup must remove only the old one,
        // leaving a count of 1.
        await MessageAsync("ONROUTE", "10001", 0, 52.08, DateTime.UtcNow.AddDays(-8));
        await MessageAsync("ONROUTE", "10002", 0, 52.09, DateTime.UtcNow);
        // _vehicle is an int, so it is formatted into the SQL directly.
        var count = $"SELECT count(*) FROM ndov.vehicle_messages WHERE vehicle_number = {_vehicle}";

        await host.Get<ISchedulerProviderService>().GetScheduler(nameof(NdovTests)).TriggerJob(new JobKey("NdovCleanupJob", "main"));

        await WaitForAsync(async () => await ReadAsync<long>(count) == 1);
        Assert.Equal(1, await ReadAsync<long>(count));
    }

    [Fact]
    public async Task Scheduler_start_that_cannot_schedule_its_jobs_fails()
    {
        var settings = host.Get<INdovServicesSettingsProvider>().Get();
        // The running NDOV scheduler worker is taken from the hosted services; Single requires
        // exactly one of them.
        var scheduler = host.Get<IEnumerable<IHostedService>>().OfType<NdovSchedulerBackgroundWorkerService>().Single();
        var timeZone = settings.TimeZoneInfo;
        // No time zone has this id, so StartAsync throws TimeZoneNotFoundException when it
        // resolves the zone for its jobs.
        settings.TimeZoneInfo = "Nowhere/Unknown";
        try
        {
            await Assert.ThrowsAsync<TimeZoneNotFoundException>(() => scheduler.StartAsync(default));
        }
        finally
        {
            settings.TimeZoneInfo = timeZone;
            // After the real zone is back, the worker starts again and schedules its jobs for the
            // tests that follow.
            await scheduler.StartAsync(default);
        }
    }
}
