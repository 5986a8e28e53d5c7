/*
 * Exercises the GTFS services and jobs against a small HTTP file server run in the test process.
 * Serve puts feed bytes into the shared Files dictionary and points the host's feed setting at
 * that file. An import is then started either by the notify call or by scheduling a job and
 * polling until its effect can be read back through the services. Every file and row carries the
 * per-instance _id, so tests can share one host and database. WithFeedAsync runs each test body
 * and then RemoveAsync, which deletes everything carrying that prefix. All times derive from _now
 * in the agency's zone, so stop times, service dates and realtime timestamps line up.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using ClosedXML.Excel;
using Google.Protobuf;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Prireto.Common.Scheduler.Interfaces;
using Prireto.Evnolia.DataAccess.Interfaces;
using Prireto.Evnolia.DataAccess.PostgreSQL.Interfaces;
using Prireto.Evnolia.Domain.Public;
using Prireto.Evnolia.Services.API.Interfaces;
using Prireto.Evnolia.Services.API.Services.Scheduler;
using Prireto.Integration.GTFS.DataAccess.Interfaces;
using Prireto.Integration.GTFS.DataAccess.PostgreSQL.Interfaces;
using Prireto.Integration.GTFS.Domain;
using Prireto.Integration.GTFS.Entities.Enumerations;
using Prireto.Integration.VDV.Services.API.Domain;
using Quartz;
using TransitRealtime;

namespace Prireto.Evnolia.Tests;

/// <summary>
/// The GTFS services and jobs and the stop services through the host, on a tiny feed with ids of its own: agency
/// {id} (Chicago time), bus route {id}-r whose trip {id}-t runs today from stop a (now) by b (+10 min) to c (+20 min),
/// and station {id}-s. The feeds are served by a file server of the tests that the host's feed URLs point at; the
/// static import replaces the whole stored feed. Each test removes its rows and files.
/// </summary>
[Collection(HostCollection.Name)]
public class GtfsApiTests(HostFixture host)
{
    /// <summary>
    /// The configuration keys that Serve overwrites with file server URLs, from which the host
    /// reads the feed locations.
    /// </summary>
    private const string StaticFeedKey = "GTFSServicesSettings:StaticFeedUrl";
    private const string RealtimeFeedKey = "GTFSServicesSettings:RealtimeFeedUrl";
    private const string AlertFeedKey = "GTFSServicesSettings:AlertFeedUrl";

    /// <summary>
    /// Shared by all test instances and keyed by file name; each name starts with the instance's
    /// _id, so one test cannot overwrite another's files.
    /// </summary>
    private static readonly ConcurrentDictionary<string, byte[]> Files = new();
    private static readonly Lazy<string> FileServerUrl = new(() =>
    {
        var app = WebApplication.Create();
        app.Urls.Add("http://127.0.0.1:0");
        // Unknown names answer 404, which is how Serve with a null body makes a feed missing.
        app.MapGet("/{name}", (string name) => Files.TryGetValue(name, out var body) ? Results.Bytes(body) : Results.NotFound());
        app.StartAsync().GetAwaiter().GetResult();
        return app.Urls.Single();
    });

    private readonly string _id = $"gtfs-{Guid.NewGuid():N}";
    /// <summary>
    /// Wall-clock time in the feed's agency zone, so the times of day written to stop_times and the
    /// calendar dates agree with how the import reads them.
    /// </summary>
    private readonly DateTimeOffset _now = TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, TimeZoneInfo.FindSystemTimeZoneById("America/Chicago"));

    private IGtfsApiServices Api => host.Get<IGtfsApiServices>();

    /// <summary>
    /// Unix seconds of _now plus the given minutes; for example, At(22) is the predicted arrival at
    /// stop c.
    /// </summary>
    private long At(int minutes) => _now.AddMinutes(minutes).ToUnixTimeSeconds();

    /// <summary>Serves <paramref name="body"/> (none: a missing file) at the URL of the setting <paramref name="key"/>.</summary>
    private void Serve(string key, byte[]? body)
    {
        // Colons are replaced so the key forms a single URL path segment; the static key becomes
        // {id}-GTFSServicesSettings-StaticFeedUrl.
        var name = $"{_id}-{key.Replace(':', '-')}";
        // Removing first means a null body leaves no earlier file behind, so the URL then answers
        // 404.
        Files.TryRemove(name, out _);
        if (body is not null)
        {
            Files[name] = body;
        }

        // Sets the value in the host's live configuration; the services are expected to read the
        // new URL on their next download.
        host.Get<IConfiguration>()[key] = $"{FileServerUrl.Value}/{name}";
    }

    private byte[] StaticFeed(string version = "v1")
    {
        // Formats minutes after now as GTFS H:MM:SS. TotalHours lets a time past midnight read
        // 24:05:00 instead of wrapping to 00:05:00, as GTFS allows.
        string Time(int minutes)
        {
            var time = _now.TimeOfDay + TimeSpan.FromMinutes(minutes);
            return $"{(int)time.TotalHours:00}:{time.Minutes:00}:{time.Seconds:00}";
        }

        // A minimal feed. Stop a leaves location_type empty, c sets 0 and s is a station (1). The
        // headsign is quoted because it contains a comma. The calendar runs daily from yesterday
        // to tomorrow, so the trip runs today. feed_info carries the version that the notify call
        // is checked against.
        var files = new Dictionary<string, string>
        {
            ["agency.txt"] = $"agency_id,agency_name,agency_url,agency_timezone\n{_id},Test Transit,http://127.0.0.1,America/Chicago",
            ["routes.txt"] = $"route_id,agency_id,route_short_name,route_long_name,route_type\n{_id}-r,{_id},7,Main Line,3",
            ["stops.txt"] = $"stop_id,stop_name,stop_lat,stop_lon,location_type\n{_id}-a,Main,29.42,-98.49,\n{_id}-b,Market,29.43,-98.48,\n" +
                            $"{_id}-c,Alamo,29.44,-98.47,0\n{_id}-s,Alamo Station,29.44,-98.47,1",
            ["trips.txt"] = $"route_id,service_id,trip_id,trip_headsign,direction_id,shape_id\n{_id}-r,{_id},{_id}-t,\"Alamo, Downtown\",0,{_id}",
            ["stop_times.txt"] = $"trip_id,arrival_time,departure_time,stop_id,stop_sequence,timepoint\n{_id}-t,{Time(0)},{Time(0)},{_id}-a,1,1\n" +
                                 $"{_id}-t,{Time(10)},{Time(10)},{_id}-b,2,1\n{_id}-t,{Time(20)},{Time(20)},{_id}-c,3,1",
            ["shapes.txt"] = $"shape_id,shape_pt_lat,shape_pt_lon,shape_pt_sequence\n{_id},29.42,-98.49,1\n{_id},29.44,-98.47,2",
            ["calendar.txt"] = "service_id,monday,tuesday,wednesday,thursday,friday,saturday,sunday,start_date,end_date\n" +
                               $"{_id},1,1,1,1,1,1,1,{_now.AddDays(-1):yyyyMMdd},{_now.AddDays(1):yyyyMMdd}",
            ["feed_info.txt"] = $"feed_publisher_name,feed_publisher_url,feed_lang,feed_version\nTest Transit,http://127.0.0.1,en,{version}"
        };
        using var stream = new MemoryStream();
        // The archive must be disposed before ToArray so its central directory is written; ToArray
        // still works after the archive closes the memory stream.
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create))
        {
            foreach (var (name, text) in files)
            {
                // Each writer is disposed within its iteration, because create mode allows only
                // one open entry at a time.
                using var writer = new StreamWriter(zip.CreateEntry(name).Open());
                writer.Write(text);
            }
        }

        return stream.ToArray();
    }

    private async Task ImportStaticAsync()
    {
        Serve(StaticFeedKey, StaticFeed());
        // The version passed must equal feed_version in the served feed, as the version test below
        // shows.
        var response = await Api.NotifyStaticFeedUpdatedAsync("v1");
        Assert.True(response.IsSuccess, response.Message);
    }

    /// <summary>Schedules the job once, then waits (at most 15 s) until <paramref name="done"/>.</summary>
    private async Task RunJobAsync<TJob>(Func<Task<bool>> done) where TJob : IJob
    {
        // The job key includes the job type and _id, so scheduling never meets an existing key,
        // which Quartz would reject.
        var scheduler = host.Get<ISchedulerProviderService>().GetScheduler(nameof(GtfsApiTests));
        await scheduler.ScheduleJob(JobBuilder.Create<TJob>().WithIdentity($"{typeof(TJob).Name}-{_id}", "gtfs-test").Build(),
            TriggerBuilder.Create().StartNow().Build());
        // Polls at most 60 times, 250 ms apart, about 15 s. On timeout the method returns quietly,
        // and the caller's assertions then report the failure.
        for (var attempt = 0; attempt < 60 && !await done(); attempt++)
        {
            await Task.Delay(250);
        }
    }

    /// <summary>The static feed through the job, then a realtime feed where vehicle 4711 ({id}-bus) runs the trip between
    /// stops a and b, 2 minutes late, through the realtime job.</summary>
    private async Task ImportRealtimeAsync()
    {
        Serve(StaticFeedKey, StaticFeed());
        // Waits until the in-memory static store knows the trip before serving realtime data that
        // refers to it.
        await RunJobAsync<ImportStaticGtfsJob>(() => Task.FromResult(host.Get<IGtfsStaticStore>().TripsById.ContainsKey($"{_id}-t")));
        // StartDate is today in the agency's zone, within the calendar's range.
        var trip = new TripDescriptor { TripId = $"{_id}-t", RouteId = $"{_id}-r", StartDate = $"{_now:yyyyMMdd}" };
        var vehicle = new VehicleDescriptor { Id = "4711", Label = $"{_id}-bus" };
        var feed = new FeedMessage { Header = new FeedHeader { GtfsRealtimeVersion = "2.0", FeedVersion = "v1" } };
        feed.Entity.Add(new FeedEntity
        {
            Id = "position",
            Vehicle = new TransitRealtime.VehiclePosition
            {
                Trip = trip, Vehicle = vehicle, Position = new Position { Latitude = 29.425f, Longitude = -98.485f }, CurrentStopSequence = 2,
                Timestamp = (ulong)At(0)
            }
        });
        feed.Entity.Add(new FeedEntity
        {
            Id = "update",
            TripUpdate = new TripUpdate
            {
                Trip = trip, Vehicle = vehicle,
                StopTimeUpdate = { new[] { 2, 3 }.Select(x => new TripUpdate.Types.StopTimeUpdate
                {
                    StopSequence = (uint)x, Arrival = new TripUpdate.Types.StopTimeEvent { Time = At(x * 10 - 8), Delay = 120 }
                }) }
            }
        });
        Serve(RealtimeFeedKey, feed.ToByteArray());
        // Done once a position for the bus label can be read through the service.
        await RunJobAsync<ImportRealtimeGtfsJob>(() => Task.FromResult(Api.LoadVehiclePositions(vehicleLabel: $"{_id}-bus").Count > 0));
    }

    private async Task<long> AddPropertyAsync(bool isActive = true)
    {
        // The name is _id plus a new guid, so several properties per test stay unique and all are
        // still removed by the prefix match in RemoveAsync.
        var response = await host.Get<IMediaPropertyServices>().AddAsync(new MediaPropertyDto
        {
            Category = "Facilities", Name = $"{_id}-{Guid.NewGuid():N}", IsActive = isActive
        });
        Assert.True(response.IsSuccess, response.Message);
        return response.Value.Id;
    }

    private async Task GtfsSqlAsync(string sql)
    {
        // Raw SQL through the GTFS read context, used here for setup, for changes made without the
        // services, and for cleanup.
        await using var context = await host.Get<IGTFSDataReadContextFactory>().CreateAsync();
        await context.ExecuteAsync(sql);
    }

    private async Task RemoveAsync()
    {
        // Only this instance's files are removed; the others in the shared dictionary stay.
        foreach (var name in Files.Keys.Where(x => x.StartsWith(_id)))
        {
            Files.TryRemove(name, out _);
        }

        // Rows are matched by the ids the feed used. Realtime feeds are stored as raw bytes, so
        // they are found by searching the payload for the UTF-8 bytes of _id.
        await GtfsSqlAsync($"""
            DELETE FROM gtfs.agency WHERE agency_id = '{_id}';
            DELETE FROM gtfs.routes WHERE agency_id = '{_id}';
            DELETE FROM gtfs.stops WHERE stop_id LIKE '{_id}-%';
            DELETE FROM gtfs.trips WHERE service_id = '{_id}';
            DELETE FROM gtfs.stop_times WHERE trip_id = '{_id}-t';
            DELETE FROM gtfs.shapes WHERE shape_id = '{_id}';
            DELETE FROM gtfs.calendar WHERE service_id = '{_id}';
            DELETE FROM gtfs.realtime_feeds WHERE position(convert_to('{_id}', 'UTF8') IN feed) > 0;
            """);
        await using var context = host.Get<IEvnoliaPublicDataContextFactory>().Create();
        // Matches the name prefix set in AddPropertyAsync.
        await context.MediaProperties.Where(x => x.Name.StartsWith(_id)).ExecuteDeleteAsync();
        await using var portal = host.Get<IEvnoliaPortalDataContextFactory>().Create();
        // ExecuteSqlAsync takes the interpolated string as a formattable string and sends _id as a
        // parameter. strpos then searches for it in the log properties cast to text.
        await portal.Database.ExecuteSqlAsync(
            $"DELETE FROM portal.activity_log WHERE subject_type = 'STOP_PROPERTIES_BULK_UPLOAD' AND strpos(properties::text, {_id}) > 0");
    }

    private async Task WithFeedAsync(Func<Task> test)
    {
        try
        {
            await test();
        }
        finally
        {
            // Cleanup runs whether the test body passed or threw.
            await RemoveAsync();
        }
    }

    [Fact]
    public Task Static_feed_is_imported_and_served_as_routes_stops_trips_and_shapes() => WithFeedAsync(async () =>
    {
        await ImportStaticAsync();

        // Routes are loaded by agency id; a single route means only this feed's route was stored
        // under the agency.
        var route = Assert.Single(await Api.LoadRoutesAsync(_id));
        Assert.Equal(($"{_id}-r", "7", (int)RouteType.Bus), (route.RouteId, route.RouteShortName, route.RouteType));
        // An empty location_type column is read as null, not 0.
        Assert.Null((await Api.LoadStopByIdAsync($"{_id}-a"))!.LocationType);
        // Stops come back in stop_sequence order.
        Assert.Equal([$"{_id}-a", $"{_id}-b", $"{_id}-c"], (await Api.LoadTripStopInfoAsync($"{_id}-t")).Select(x => x.StopId));
        Assert.Equal("Alamo, Downtown", Assert.Single(Api.LoadRouteDestinations($"{_id}-r")).Headsign);
        // The route's shape keeps both points of shapes.txt.
        Assert.Equal(2, Assert.Single(await Api.LoadRouteShapesAsync([$"{_id}-r"])).Points.Length);
    });

    [Fact]
    public Task Static_feed_of_another_version_than_the_notified_one_is_not_imported() => WithFeedAsync(async () =>
    {
        Serve(StaticFeedKey, StaticFeed("v1"));

        // v2 is notified while v1 is served. The call must fail without importing, so no route
        // exists for the agency afterwards.
        var response = await Api.NotifyStaticFeedUpdatedAsync("v2");

        Assert.False(response.IsSuccess);
        Assert.EndsWith("is version 'v1', not 'v2'", response.Message);
        Assert.Empty(await Api.LoadRoutesAsync(_id));
    });

    [Fact]
    public Task Static_feed_that_cannot_be_downloaded_is_an_error() => WithFeedAsync(async () =>
    {
        Serve(StaticFeedKey, null);

        // Nothing is served, so the download gets a 404, and that status appears in the message.
        var response = await Api.NotifyStaticFeedUpdatedAsync("v1");

        Assert.False(response.IsSuccess);
        Assert.Contains("404", response.Message);
    });

    [Fact]
    public Task Realtime_feed_gives_vehicle_positions_and_vehicle_and_stop_monitoring() => WithFeedAsync(async () =>
    {
        await ImportRealtimeAsync();

        // The agency and label filters narrow the positions to the one vehicle in this feed.
        var position = Assert.Single(Api.LoadVehiclePositions([_id], vehicleLabel: $"{_id}-bus"));
        Assert.Equal(($"{_id}-r", $"{_id}-t", true), (position.RouteId, position.TripId, position.IsActive));
        // From stop sequence 2 on, the remaining stops are b and c.
        Assert.Equal([$"{_id}-b", $"{_id}-c"], Api.LoadVehicleMonitoringConnection(_id, $"{_id}-bus")!.Stops.Select(x => x.StopId));
        var next = Assert.Single(Api.LoadStopMonitoring(_id, $"{_id}-c", $"{_id}-bus")!.Stops);
        // Stop c's arrival is expected at +22 minutes with a 120 s delay, taken from the trip
        // update.
        Assert.Equal((At(22), 120), (next.ExpectedArrivalDate!.Value.ToUnixTimeSeconds(), next.ArrivalDelay));
    });

    [Fact]
    public Task Alerts_on_the_route_of_a_vehicle_are_served() => WithFeedAsync(async () =>
    {
        await ImportRealtimeAsync();
        var feed = new FeedMessage { Header = new FeedHeader { GtfsRealtimeVersion = "2.0" } };
        feed.Entity.Add(new FeedEntity
        {
            Id = "alert",
            Alert = new Alert
            {
                ActivePeriod = { new TimeRange { Start = (ulong)At(-60), End = (ulong)At(60) } },
                InformedEntity = { new EntitySelector { RouteId = $"{_id}-r" } },
                Cause = Alert.Types.Cause.Construction,
                Effect = Alert.Types.Effect.Detour,
                HeaderText = new TranslatedString { Translation = { new TranslatedString.Types.Translation { Text = "Main Street closed" } } }
            }
        });
        Serve(AlertFeedKey, feed.ToByteArray());

        await RunJobAsync<ImportAlertGtfsJob>(() => Task.FromResult(Api.LoadServiceAlerts($"{_id}-r").Count > 0));

        // The lowercase effect filter "detour" matches the Detour effect. The alert comes back
        // with the route's running trip as TripId, although the alert named only the route.
        var alert = Assert.Single(Api.LoadServiceAlerts($"{_id}-r", effect: "detour"));
        Assert.Equal(($"{_id}-t", "Construction", "Main Street closed", At(-60)),
            (alert.TripId, alert.Cause, alert.HeaderText, alert.Start!.Value.ToUnixTimeSeconds()));
    });

    [Fact]
    public Task Cleanup_job_removes_the_realtime_feeds_older_than_a_day() => WithFeedAsync(async () =>
    {
        // One feed 25 hours old and one new one; each payload is _id plus a marker, so the query
        // and the cleanup can find them.
        await GtfsSqlAsync($"""
            INSERT INTO gtfs.realtime_feeds (received_at, feed)
            VALUES (now() - interval '25 hours', convert_to('{_id}-old', 'UTF8')), (now(), convert_to('{_id}-new', 'UTF8'))
            """);
        async Task<string[]> StoredAsync()
        {
            await using var context = await host.Get<IGTFSDataReadContextFactory>().CreateAsync();
            // $1 is bound to _id, and convert_from turns the matched payloads back into text.
            return (await context.ReadAsync("SELECT convert_from(feed, 'UTF8') FROM gtfs.realtime_feeds WHERE position(convert_to($1, 'UTF8') IN feed) > 0",
                r => r.GetString(0), _id)).ToArray();
        }

        // Done when only one marked feed is left, meaning the old one was deleted.
        await RunJobAsync<CleanupOldRealtimeGtfsJob>(async () => (await StoredAsync()).Length == 1);

        Assert.Equal([$"{_id}-new"], await StoredAsync());
    });

    [Fact]
    public Task Data_provider_keeps_reads_until_their_time_to_live_is_evicted() => WithFeedAsync(async () =>
    {
        await ImportStaticAsync();
        var reads = host.Get<IGtfsDataReadServices>();
        IReadOnlyList<LexiconRule> rules = [];
        // Both reads fill the data provider's caches before the row is changed directly in SQL.
        await reads.LoadStopByIdAsync(rules, $"{_id}-a");
        await reads.LoadStopsAsync(rules);
        await GtfsSqlAsync($"UPDATE gtfs.stops SET stop_name = 'Renamed' WHERE stop_id = '{_id}-a'");

        // A zero first time to live and hour-long others. As the next two assertions show, this
        // evicts the by-id entry while the stop list stays cached; at least one entry must be
        // evicted.
        Assert.True(host.Get<IGtfsDataProvider>().EvictExpiredCache(TimeSpan.Zero, TimeSpan.FromHours(1), TimeSpan.FromHours(1)) > 0);

        // The by-id read reaches the database again and sees the new name.
        Assert.Equal("Renamed", (await reads.LoadStopByIdAsync(rules, $"{_id}-a"))!.StopName);
        // The cached list still returns the old name "Main".
        Assert.Equal("Main", (await reads.LoadStopsAsync(rules)).Single(x => x.StopId == $"{_id}-a").StopName);
    });

    [Fact]
    public Task Stops_of_a_type_are_served_and_their_properties_replaced() => WithFeedAsync(async () =>
    {
        await ImportStaticAsync();
        var stops = host.Get<IStopServices>();
        var propertyId = await AddPropertyAsync();

        // Replaces the stop's whole property list with one visible property.
        var replaced = await stops.ReplacePropertiesAsync($"{_id}-a", [new StopUpdateRequest { MediaPropertyId = propertyId, IsVisible = true }]);

        Assert.True(replaced.IsSuccess, replaced.Message);
        // Only station {id}-s has location_type 1; stops of other feeds are filtered out by
        // prefix.
        Assert.Equal([$"{_id}-s"], (await stops.GetStopsAsync(StopType.Station)).Value.Select(x => x.StopId).Where(x => x.StartsWith(_id)));
        Assert.Equal([propertyId], (await stops.GetPropertiesByStopIdAsync($"{_id}-a")).Value.Select(x => x.PropertyId));
        Assert.Contains((await stops.GetAllPropertiesAsync()).Value, x => x.StopId == $"{_id}-a" && x.PropertyId == propertyId);
    });

    [Fact]
    public Task Stop_properties_cannot_be_an_inactive_property() => WithFeedAsync(async () =>
    {
        // No feed is imported here; the request is still answered with the inactive-property
        // message below.
        var propertyId = await AddPropertyAsync(isActive: false);

        var replaced = await host.Get<IStopServices>().ReplacePropertiesAsync($"{_id}-a", [new StopUpdateRequest { MediaPropertyId = propertyId }]);

        Assert.False(replaced.IsSuccess);
        Assert.Equal($"{propertyId} Asset Property ID is not active", replaced.Message);
    });

    [Fact]
    public Task Wheelchair_accessible_bus_stops_get_the_property() => WithFeedAsync(async () =>
    {
        var propertyId = await AddPropertyAsync();
        // With three dollar signs, single braces stay JSON and {{{_id}}} interpolates. Only the
        // first element is a bus_stop with wheelchair yes: b is a platform, and c has no tags
        // object.
        var json = $$$"""
            {"elements": [
              {"tags": {"highway": "bus_stop", "ref": "{{{_id}}}-a", "wheelchair": "yes"}},
              {"tags": {"highway": "platform", "ref": "{{{_id}}}-b", "wheelchair": "yes"}},
              {"highway": "bus_stop", "ref": "{{{_id}}}-c", "wheelchair": "no"}]}
            """;
        var stops = host.Get<IStopServices>();

        // The property id is passed as text; the result lists the elements that received it, here
        // only stop a.
        var synced = await stops.SyncStopWheelchairAsync(new MemoryStream(Encoding.UTF8.GetBytes(json)), propertyId.ToString());

        Assert.Equal($"{_id}-a", Assert.Single(synced)["ref"]);
        Assert.Equal([propertyId], (await stops.GetPropertiesByStopIdAsync($"{_id}-a")).Value.Select(x => x.PropertyId));
    });

    /// <summary>
    /// Writes the rows to the sheet "MT Stop Properties", first row as header, and wraps the saved
    /// workbook as an uploaded form file.
    /// </summary>
    private static FormFile Workbook(params string[][] rows)
    {
        using var workbook = new XLWorkbook();
        var sheet = workbook.AddWorksheet("MT Stop Properties");
        for (var row = 0; row < rows.Length; row++)
        {
            for (var column = 0; column < rows[row].Length; column++)
            {
                sheet.Cell(row + 1, column + 1).Value = rows[row][column];
            }
        }

        var stream = new MemoryStream();
        workbook.SaveAs(stream);
        return new FormFile(stream, 0, stream.Length, "file", "stops.xlsx");
    }

    /// <summary>
    /// Returns the third cell of the row whose first cell is the stop id, which is the property ids
    /// column of the export; returns null when the stop has no row.
    /// </summary>
    private static string? PropertyIdsOf(byte[] export, string stopId)
    {
        using var workbook = new XLWorkbook(new MemoryStream(export));
        return workbook.Worksheet("MT Stop Properties").RowsUsed().FirstOrDefault(x => x.Cell(1).GetString() == stopId)?.Cell(3).GetString();
    }

    [Fact]
    public Task Stop_properties_are_uploaded_from_Excel_and_exported() => WithFeedAsync(async () =>
    {
        await ImportStaticAsync();
        var propertyId = await AddPropertyAsync();
        var stops = host.Get<IStopServices>();

        // A header row, then stop b with the property id.
        var uploaded = await stops.BulkUploadPropertiesAsync(Workbook(["StopID", "PropertyIDs"], [$"{_id}-b", $"{propertyId}"]));

        Assert.True(uploaded.IsSuccess, uploaded.Message);
        Assert.Equal([propertyId], (await stops.GetPropertiesByStopIdAsync($"{_id}-b")).Value.Select(x => x.PropertyId));
        Assert.Equal($"{propertyId}", PropertyIdsOf(await stops.ExportStopPropertiesAsync(), $"{_id}-b"));
        // The last upload can be downloaded again and carries the same ids; RemoveAsync deletes
        // its activity log entry afterwards.
        Assert.Equal($"{propertyId}", PropertyIdsOf(await stops.DownloadLastUploadAsync(), $"{_id}-b"));
    });

    [Fact]
    public Task Stop_properties_of_unknown_stops_are_not_uploaded() => WithFeedAsync(async () =>
    {
        var propertyId = await AddPropertyAsync();

        var uploaded = await host.Get<IStopServices>().BulkUploadPropertiesAsync(Workbook(["StopID", "PropertyIDs"], [$"{_id}-x", $"{propertyId}"]));

        Assert.Equal("There are validation errors in the data", uploaded.Message);
        // The unknown stop gives one row error, and no property is stored for it.
        Assert.Equal([$"'{_id}-x' StopID does not exist"], Assert.Single(uploaded.Value.Data).Error);
        Assert.Empty((await host.Get<IStopServices>().GetPropertiesByStopIdAsync($"{_id}-x")).Value);
    });

    [Fact]
    public Task Stop_properties_of_an_operator_with_VDV_are_exported_for_the_VDV_stops() => WithFeedAsync(async () =>
    {
        var configuration = host.Get<IConfiguration>();
        // Serves a VDV stop list as JSON at the URL the VDV services read, and turns the VDV
        // setting on only for this export.
        Serve(Prireto.Integration.VDV.Services.API.Services.VdvApiServices.StopsUrlKey,
            JsonSerializer.SerializeToUtf8Bytes(new[] { new VdvStop { StopId = $"{_id}-v", StopName = "Vdv Stop" } }));
        configuration["OperatorInfoSettings:HasVdvInfo"] = "true";
        try
        {
            // The VDV stop appears in the export with an empty property ids cell.
            Assert.Equal(string.Empty, PropertyIdsOf(await host.Get<IStopServices>().ExportStopPropertiesAsync(), $"{_id}-v"));
        }
        finally
        {
            // Restored to false so later tests on the shared configuration see VDV turned off.
            configuration["OperatorInfoSettings:HasVdvInfo"] = "false";
        }
    });

    [Fact]
    public Task Lexicon_stop_name_export_lists_the_stops_of_the_feed() => WithFeedAsync(async () =>
    {
        await ImportStaticAsync();

        var export = await host.Get<ILexiconMapServices>().ExportStopNamesAsync();

        using var workbook = new XLWorkbook(export.Value);
        // The station's name appears in both the first and second columns of the first sheet.
        Assert.Contains(workbook.Worksheet(1).RowsUsed(), x => x.Cell(1).GetString() == "Alamo Station" && x.Cell(2).GetString() == "Alamo Station");
    });
}
