/*
 * Integration tests of the vehicle status services against the shared host. Each test seeds
 * vehicles under an operator key of its own, writes heartbeat records for them through the MQTT
 * data access, calls one service method and checks the result. WithOdooVehiclesAsync seeds Odoo
 * vehicles and WithAssetVehiclesAsync seeds asset vehicles; both wrap the test body and, in a
 * finally block, delete their rows and the operator's heartbeats. The GTFS test instead swaps the
 * host's realtime positions and restores them afterwards.
 */
using System.Collections.Frozen;
using ClosedXML.Excel;
using Microsoft.EntityFrameworkCore;
using Prireto.Evnolia.DataAccess.Domain.Asset;
using Prireto.Evnolia.DataAccess.PostgreSQL.Interfaces;
using Prireto.Evnolia.Services.API.Domain.Dashboard.Vehicle;
using Prireto.Evnolia.Services.API.Interfaces;
using Prireto.Evnolia.Services.API.Interfaces.Vehicle;
using Prireto.Integration.GTFS.DataAccess.Services;
using Prireto.Integration.GTFS.Domain;
using Prireto.Integration.MQTT.DataAccess.AppCode;
using Prireto.Integration.MQTT.DataAccess.Interfaces;
using Prireto.Integration.MQTT.DataAccess.PostgreSQL;
using Prireto.Integration.MQTT.DataAccess.PostgreSQL.Interfaces;
using Prireto.Integration.MQTT.Domain;
using Prireto.Integration.Odoo.DataAccess.Interfaces;
using Prireto.Integration.Odoo.DataAccess.PostgreSQL.Interfaces;
using OdooVehicle = Prireto.Integration.Odoo.API.Domain.Vehicle.Vehicle;

namespace Prireto.Evnolia.Tests;

/// <summary>
/// The vehicle status on vehicles (Odoo or asset) and monitor heartbeats of an operator of its own, removed after each
/// test. A heartbeat is fresh within MqttClientSettings:OnlineIndicatorSecond (300 s).
/// </summary>
[Collection(HostCollection.Name)]
public class VehicleStatusTests(HostFixture host)
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own 8-character suffix and
    /// sees only its own rows.
    /// </summary>
    private readonly string _unique = Guid.NewGuid().ToString("N")[..8];

    /// <summary>
    /// The "N" Guid form is lower-case hex, so a suffix of "1a2b3c4d" gives the key "VST1A2B3C4D".
    /// </summary>
    private string Operator => $"VST{_unique}".ToUpperInvariant();

    private IVehicleStatusServices Services => host.Get<IVehicleStatusServices>();

    private async Task HeartbeatAsync(string vehicleNo, TimeSpan age)
    {
        // The topic carries operator, vehicle and monitor "mon-1/1", which later shows up as the
        // device identifier. ReceivedAt is moved back by age, which sets how fresh the heartbeat
        // looks to the status services.
        var message = MqttMessageBuilder.BuildFromRaw(new RawMqttMessage
        {
            Topic = $"mt/{Operator}/{vehicleNo}/mon-1/1/heartbeat", Payload = """{"uptime": 60}""", ReceivedAt = DateTime.UtcNow - age
        })!;
        await host.Get<IMqttDataAccessServices>().UpsertLatestHeartbeatMessageAsync(new MTMqttHeartbeat(message));
    }

    private async Task RemoveHeartbeatsAsync()
    {
        // The factory's context is cast to MqttDataContext to reach the LatestHeartbeatRecords
        // set.
        using var context = (MqttDataContext)host.Get<IMqttDataContextFactory>().Create();
        // Deletes every heartbeat row of the operator in the database without loading the rows.
        await context.LatestHeartbeatRecords.Where(x => x.OperatorId == Operator).ExecuteDeleteAsync();
    }

    /// <summary>Writes Odoo vehicles of the operator, runs the test, then removes them and their heartbeats.</summary>
    private async Task WithOdooVehiclesAsync(string[] vehicleNos, Func<Task> test)
    {
        // The finally block cleans up even when an assertion in the test body throws.
        try
        {
            foreach (var vehicleNo in vehicleNos)
            {
                // Id and Name are both "{Operator}-{vehicleNo}"; the lookup by vehicle name relies
                // on this Name.
                await host.Get<IOdooCqrsDataAccessServices>().AddOrUpdateVehicleAsync(new OdooVehicle
                {
                    Id = $"{Operator}-{vehicleNo}", VehicleNo = vehicleNo, Name = $"{Operator}-{vehicleNo}", OperatorKey = Operator
                });
            }

            await test();
        }
        finally
        {
            using var context = host.Get<IOdooCqrsDataContextFactory>().Create();
            // Removes all Odoo vehicles of the operator, not only those in vehicleNos.
            await context.Vehicles.Where(x => x.OperatorKey == Operator).ExecuteDeleteAsync();
            await RemoveHeartbeatsAsync();
        }
    }

    /// <summary>Writes asset vehicles of one asset type (fleet ids "A-{unique}", ...), runs the test, then removes them.</summary>
    private async Task WithAssetVehiclesAsync(string[] vehicleNos, Func<Task> test)
    {
        // One context serves both seeding and the cleanup in finally.
        await using var context = host.Get<IEvnoliaAssetDataContextFactory>().Create();
        // The suffixed Type and the "North" concession are what the tests later find in the status
        // and the export.
        var assetType = new AssetTypeDto { Class = "Bus", Type = $"BUS-{_unique}", ConfigId = 1, Concession = "North" };
        context.AssetTypes.Add(assetType);
        // The asset type is saved before the vehicles so its Id is set when they reference it.
        await context.SaveChangesAsync();
        // Name is the first letter of the id, a dash and the suffix: id "C1a2b3c4d" gets the name
        // "C-1a2b3c4d", which the name filters below match.
        context.Vehicles.AddRange(vehicleNos.Select(x => new VehicleDto { Id = x, Name = $"{x[..1]}-{_unique}", AssetTypeId = assetType.Id }));
        await context.SaveChangesAsync();
        try
        {
            await test();
        }
        finally
        {
            // Vehicles go first because they reference the asset type.
            await context.Vehicles.Where(x => x.AssetTypeId == assetType.Id).ExecuteDeleteAsync();
            await context.AssetTypes.Where(x => x.Id == assetType.Id).ExecuteDeleteAsync();
            await RemoveHeartbeatsAsync();
        }
    }

    [Fact]
    public Task Vehicles_of_an_operator_are_online_with_a_fresh_heartbeat_and_offline_with_a_stale_one() =>
        WithOdooVehiclesAsync(["1001", "1002"], async () =>
        {
            // 10 seconds is inside the freshness window, while 10 minutes (600 s) is outside it.
            await HeartbeatAsync("1001", TimeSpan.FromSeconds(10));
            await HeartbeatAsync("1002", TimeSpan.FromMinutes(10));

            var statuses = await Services.LoadByOperatorAsync(Operator);

            // Results are sorted by vehicle number so the check does not depend on the order the
            // service returns.
            Assert.Equal([("1001", true), ("1002", false)], statuses.Select(x => (x!.VehicleNo, x.IsOnline)).OrderBy(x => x.VehicleNo));
        });

    [Fact]
    public Task Vehicle_by_name_has_its_heartbeating_monitor() =>
        WithOdooVehiclesAsync(["1003"], async () =>
        {
            await HeartbeatAsync("1003", TimeSpan.FromSeconds(10));

            // The name is the Odoo Name written by WithOdooVehiclesAsync.
            var status = await Services.LoadByVehicleNameAsync(Operator, $"{Operator}-1003");

            Assert.True(status!.IsOnline);
            // The device identifier is the monitor part of the heartbeat topic.
            Assert.Equal("mon-1/1", Assert.Single(status.ConnectedDevices).DeviceIdentifier);
        });

    [Fact]
    public async Task Vehicle_by_a_name_Odoo_does_not_know_is_null()
    {
        // No Odoo vehicle is written here, so no vehicle carries this name.
        Assert.Null(await Services.LoadByVehicleNameAsync(Operator, $"{Operator}-0"));
    }

    [Fact]
    public Task Simple_status_lists_the_asset_vehicle_online_since_its_heartbeat() =>
        WithAssetVehiclesAsync([$"S{_unique}"], async () =>
        {
            await HeartbeatAsync($"S{_unique}", TimeSpan.FromSeconds(10));

            var response = await Services.LoadSimpleByOperatorAsync(Operator);

            var status = Assert.Single(response.Value, x => x.VehicleNo == $"S{_unique}");
            // One fresh heartbeat is expected to make the vehicle both active and online.
            Assert.True(status.IsActive && status.IsOnlineR5);
            Assert.Equal($"BUS-{_unique}", status.Asset!.Type);
        });

    [Fact]
    public Task Combined_status_keeps_the_vehicles_the_filter_names() =>
        WithAssetVehiclesAsync([$"C{_unique}", $"D{_unique}"], async () =>
        {
            await HeartbeatAsync($"C{_unique}", TimeSpan.FromSeconds(10));

            // D has the same suffix but its name starts with "D-", so the name filter has to leave
            // it out.
            var response = await Services.LoadCombinedByOperatorAsync(Operator, new VehicleStatusFilter { VehicleName = $"C-{_unique}" });

            var status = Assert.Single(response.Value);
            // The concession comes from the asset type the vehicle belongs to.
            Assert.Equal(($"C{_unique}", true, true, "North"), (status.VehicleNo, status.IsActive, status.IsOnlineR5, status.Concession));
        });

    [Fact]
    public Task Combined_status_exports_to_a_worksheet_row_per_vehicle() =>
        WithAssetVehiclesAsync([$"E{_unique}"], async () =>
        {
            await HeartbeatAsync($"E{_unique}", TimeSpan.FromSeconds(10));

            var response = await Services.ExportCombinedToExcelAsync(Operator, new VehicleStatusFilter { VehicleName = $"E-{_unique}" });

            using var workbook = new XLWorkbook(response.Value);
            // The first column holds the vehicle number, which picks the row of this test's
            // vehicle.
            var row = workbook.Worksheet("Vehicle Status").RowsUsed().Single(x => x.Cell(1).GetString() == $"E{_unique}");
            // Without display configurations the vehicle has no monitor columns: device status, GTFS status, concession
            Assert.Equal(["ONLINE", "UNKNOWN", "North"], new[] { 2, 3, 4 }.Select(x => row.Cell(x).GetString()));
        });

    [Fact]
    public async Task Gtfs_realtime_state_gives_the_asked_vehicles_the_feed_positions()
    {
        var realtime = host.Get<GtfsRealtimeState>();
        // The host's positions are kept so the finally block can put them back for other tests.
        var positions = realtime.VehiclePositions;
        var label = $"gtfs-{_unique}";
        realtime.VehiclePositions = new Dictionary<string, MTVehiclePosition>
        {
            [label] = new() { LabelDisplay = label, TripId = "t1", TripRouteId = "r1", CurrentStatus = "StoppedAt", Timestamp = 1_800_000_000 }
        }.ToFrozenDictionary();
        try
        {
            // Two ids are asked for but only one is in the feed, so exactly one state should come
            // back.
            var states = await host.Get<IGtfsStateApiServices>().LoadGtfsRtStateAsync([label, $"other-{_unique}"]);

            var state = Assert.Single(states);
            // The feed timestamp is in Unix seconds and is expected back as a UTC DateTime.
            Assert.Equal((label, "t1", "r1", "StoppedAt", DateTimeOffset.FromUnixTimeSeconds(1_800_000_000).UtcDateTime),
                (state.VehicleId, state.TripId, state.RouteId, state.CurrentStatus, state.LastUpdate));
        }
        finally
        {
            realtime.VehiclePositions = positions;
        }
    }
}
