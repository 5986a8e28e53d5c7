/*
 * Exercises vehicle creation, lookup, listing, filtering, bulk update and deletion, train building
 * from consists, R5 rack details and operating statistics, all through services resolved from the
 * shared host. Each test seeds asset types, and sometimes vehicles, named from a per-instance
 * random suffix so runs don't collide, and removes them in finally through RemoveAsync. The train
 * test uses the fixed ids 101 and 102 that the LRV manager's consist names. The statistics test
 * also writes a heartbeat into the MQTT store and deletes it.
 */
using Microsoft.EntityFrameworkCore;
using Prireto.Common.Core.Model.Pagination;
using Prireto.Evnolia.DataAccess.Domain.Asset;
using Prireto.Evnolia.DataAccess.PostgreSQL.Interfaces;
using Prireto.Evnolia.Services.API.Domain.Asset;
using Prireto.Evnolia.Services.API.Interfaces.Statistics;
using Prireto.Evnolia.Services.API.Interfaces.Vehicle;
using Prireto.Integration.MQTT.DataAccess.AppCode;
using Prireto.Integration.MQTT.DataAccess.Interfaces;
using Prireto.Integration.MQTT.DataAccess.PostgreSQL;
using Prireto.Integration.MQTT.DataAccess.PostgreSQL.Interfaces;
using Prireto.Integration.MQTT.Domain;
using Prireto.Integration.MQTT.Utils;

namespace Prireto.Evnolia.Tests;

/// <summary>VehicleServices and StatisticsServices as the host joins them, on vehicles and asset types each test removes.</summary>
[Collection(HostCollection.Name)]
public class VehicleServicesTests(HostFixture host)
{
    /// <summary>
    /// Eight hex characters of a new Guid, used in this instance's vehicle numbers, asset type
    /// names and fleet ids.
    /// </summary>
    private readonly string _unique = Guid.NewGuid().ToString("N")[..8];

    /// <summary>
    /// Each call opens a new context, which the caller must dispose.
    /// </summary>
    private IEvnoliaAssetDataContext NewContext() => host.Get<IEvnoliaAssetDataContextFactory>().Create();

    private async Task<AssetTypeDto> AddAssetTypeAsync(IEvnoliaAssetDataContext context, string type)
    {
        // Every asset type made here shares one fleet id built from the suffix.
        var assetType = new AssetTypeDto { Class = "Bus", Type = type, ConfigId = 1, FleetIds = $"f{_unique}" };
        context.AssetTypes.Add(assetType);
        await context.SaveChangesAsync();
        return assetType;
    }

    /// <summary>
    /// Vehicles are deleted before asset types because vehicles reference them; the ids are
    /// collected into a list first so Contains can be translated into one delete.
    /// </summary>
    private static async Task RemoveAsync(IEvnoliaAssetDataContext context, string vehicleId, params AssetTypeDto[] assetTypes)
    {
        await context.Vehicles.Where(x => x.Id == vehicleId).ExecuteDeleteAsync();
        var ids = assetTypes.Select(x => x.Id).ToList();
        await context.AssetTypes.Where(x => ids.Contains(x.Id)).ExecuteDeleteAsync();
    }

    [Fact]
    public async Task Vehicle_is_created_read_listed_filtered_updated_and_deleted()
    {
        var vehicleNo = $"v{_unique}";
        await using var context = NewContext();
        var bus = await AddAssetTypeAsync(context, $"BUS-{_unique}");
        var tram = await AddAssetTypeAsync(context, $"TRAM-{_unique}");
        var services = host.Get<IVehicleServices>();
        try
        {
            var created = await services.CreateVehicleAsync(new VehicleCreateModel { VehicleNo = vehicleNo, AssetTypeId = bus.Id, FleetId = "F1" });
            Assert.True(created.IsSuccess, created.Message);
            // A second create with the same number fails, so vehicle numbers must be unique.
            Assert.False((await services.CreateVehicleAsync(new VehicleCreateModel { VehicleNo = vehicleNo, AssetTypeId = bus.Id })).IsSuccess);

            Assert.Equal(vehicleNo, (await services.GetVehicleByIdAsync(vehicleNo)).Value.VehicleNo);
            // Moving the vehicle from the bus type to the tram type is what the filters below
            // check: the tram type finds it and the bus type finds nothing.
            var updated = await services.UpdateVehicleAsync(vehicleNo, new VehicleUpdateModel { AssetTypeId = tram.Id, FleetId = "F2" });
            Assert.True(updated.IsSuccess, updated.Message);

            Assert.Contains((await services.LoadVehiclesAsync()).Value, x => x.VehicleNo == vehicleNo);
            // A page size of 1000 keeps the new vehicle on page one unless the table holds more
            // vehicles than that.
            var page = await services.LoadVehiclesAsync(new DynamicFilterParams { PageNumber = 1, PageSize = 1000 });
            Assert.Contains(page.Items, x => x.VehicleNo == vehicleNo);
            Assert.Contains((await services.FilterVehiclesAsync(tram.Type)).Value, x => x.VehicleNo == vehicleNo);
            Assert.Empty((await services.FilterVehiclesAsync(bus.Type)).Value);
            // The second argument is a comma-separated list of vehicle numbers; "nothing" matches
            // no vehicle, so exactly one vehicle is returned.
            Assert.Single((await services.FilterVehiclesAsync(tram.Type, $"nothing,{vehicleNo}")).Value);
            Assert.Equal(vehicleNo, (await services.GetVehicleWithDetailsByIdAsync(vehicleNo)).Value.VehicleNo);

            // Bulk save, with the devices' last online times
            var lastOnline = new DateTime(2026, 12, 1, 8, 0, 0, DateTimeKind.Utc);
            // The reload below checks that both the fleet id and the last online time were stored
            // by the bulk save.
            var saved = await services.UpdateVehiclesAsync(
                [new Vehicle { VehicleNo = vehicleNo, FleetId = "F3", AssetTypeId = tram.Id, LastVcg1Online = lastOnline }], true);
            Assert.True(saved.IsSuccess, saved.Message);
            var reloaded = (await services.LoadVehicleByIdAsync(vehicleNo)).Value;
            Assert.Equal(("F3", lastOnline), (reloaded.FleetId, reloaded.LastVcg1Online));

            Assert.True((await services.DeleteVehicleAsync(vehicleNo)).Value);
            // After deletion the details lookup still returns a value, but with an empty vehicle
            // number.
            Assert.True(string.IsNullOrEmpty((await services.GetVehicleWithDetailsByIdAsync(vehicleNo)).Value.VehicleNo));
        }
        finally
        {
            await RemoveAsync(context, vehicleNo, bus, tram);
        }
    }

    [Fact]
    public async Task Trains_are_built_from_the_LRV_managers_consists_of_known_vehicles()
    {
        // stubs/www/microservices/lrv-manager/consists-prireto: LRV101 leads LRV101+LRV102 on trip 81001
        await using var context = NewContext();
        var lrv = await AddAssetTypeAsync(context, $"LRV-{_unique}");
        // Ids 101 and 102 must match the vehicle numbers in the LRV manager's consist, because
        // only consists of known vehicles become trains.
        context.Vehicles.AddRange(new VehicleDto { Id = "101", Name = "101", AssetTypeId = lrv.Id }, new VehicleDto { Id = "102", Name = "102", AssetTypeId = lrv.Id });
        await context.SaveChangesAsync();
        var services = host.Get<IVehicleServices>();
        try
        {
            // Single also requires that no other known vehicle leads a consist at this time.
            var train = Assert.Single((await services.LoadTrainAsync()).Value);
            Assert.Equal("101", train.VehicleNo);
            Assert.Equal(["101", "102"], train.Consist.Select(x => x.VehicleNo));
            // Asking by a vehicle that doesn't lead the consist returns the train under its
            // leader, 101.
            Assert.Equal("101", (await services.LoadTrainAsync("102")).Value.VehicleNo);
            // A vehicle number that is in no consist gives a failed result.
            Assert.False((await services.LoadTrainAsync("999")).IsSuccess);
        }
        finally
        {
            // 102 is removed here because RemoveAsync deletes only one vehicle id.
            await context.Vehicles.Where(x => x.Id == "102").ExecuteDeleteAsync();
            await RemoveAsync(context, "101", lrv);
        }
    }

    [Fact]
    public async Task Vehicle_detail_lists_its_R5_address_and_package_under_the_rack()
    {
        var vehicleNo = $"r{_unique}";
        await using var context = NewContext();
        var bus = await AddAssetTypeAsync(context, $"BUS-{_unique}");
        context.Vehicles.Add(new VehicleDto { Id = vehicleNo, Name = vehicleNo, AssetTypeId = bus.Id, R5IpAddress = "127.0.0.2", R5PackageVersion = "5.1" });
        await context.SaveChangesAsync();
        try
        {
            var detail = (await host.Get<IVehicleServices>().GetVehicleWithDetailsByIdAsync(vehicleNo)).Value;

            // Products are grouped by category and then by product name; the R5 entry is a
            // RackProduct carrying the vehicle's R5 address and package version, and there is no
            // R1 entry.
            var r5 = Assert.IsType<RackProduct>(Assert.Single(detail.ProductsbyCategory!["Rack"]["R5"]));
            Assert.Equal(("127.0.0.2", "5.1"), (r5.IPAddress, r5.PackageVersion));
            Assert.False(detail.ProductsbyCategory["Rack"].ContainsKey("R1"));
        }
        finally
        {
            await RemoveAsync(context, vehicleNo, bus);
        }
    }

    [Fact]
    public async Task Operating_statistics_count_a_vehicle_online_while_its_heartbeat_is_fresh()
    {
        var vehicleNo = $"s{_unique}";
        await using var context = NewContext();
        var bus = await AddAssetTypeAsync(context, $"BUS-{_unique}");
        context.Vehicles.Add(new VehicleDto { Id = vehicleNo, Name = vehicleNo, AssetTypeId = bus.Id });
        await context.SaveChangesAsync();
        var statistics = host.Get<IStatisticsServices>();
        try
        {
            // Counts are compared as changes from before, since other vehicles in the shared
            // database count too.
            var before = (await statistics.GetOperatingStatisticsAsync()).Value;
            // A heartbeat received now makes the new vehicle fresh, so it moves from offline to
            // online, one up and one down.
            await host.Get<IMqttDataAccessServices>().UpsertLatestHeartbeatMessageAsync(new MTMqttHeartbeat(
                MqttMessageBuilder.BuildFromRaw(new RawMqttMessage
                {
                    Topic = $"mt/via/{vehicleNo}/mon-1/cpu/heartbeat", Payload = """{"uptime": 60}""", ReceivedAt = DateTime.UtcNow
                })!));

            var after = (await statistics.GetOperatingStatisticsAsync()).Value;

            Assert.Equal(before.VehiclesTotal, after.VehiclesTotal);
            Assert.Equal(before.VehiclesOnline + 1, after.VehiclesOnline);
            Assert.Equal(before.VehiclesOffLine - 1, after.VehiclesOffLine);
        }
        finally
        {
            // The heartbeat record is deleted through the concrete MQTT context before the vehicle
            // and its asset type are removed.
            using var mqtt = (MqttDataContext)host.Get<IMqttDataContextFactory>().Create();
            await mqtt.LatestHeartbeatRecords.Where(x => x.VehicleId == vehicleNo).ExecuteDeleteAsync();
            await RemoveAsync(context, vehicleNo, bus);
        }
    }
}
