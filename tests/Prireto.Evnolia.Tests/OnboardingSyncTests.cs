/*
 * Integration tests for vehicle onboarding and vehicle sync. They feed the host stubbed outside
 * answers, written as files under the stubs/www directory that FindWww locates, and an Excel file
 * in the working directory. WithVehiclesAsync brackets most tests: it adds an asset type whose
 * FleetIds are the first two of the instance's three random vehicle numbers, optionally stores a
 * vehicle, runs the test body, then deletes the onboarding list file and all rows it added. Jobs
 * are triggered through Quartz by name and group. WaitForAsync then polls for their effect and
 * fails with the last value after about 10 s.
 */
using ClosedXML.Excel;
using Microsoft.EntityFrameworkCore;
using Prireto.Common.Abstractions.Caching;
using Prireto.Evnolia.DataAccess.Domain.Asset;
using Prireto.Evnolia.DataAccess.Interfaces;
using Prireto.Evnolia.DataAccess.PostgreSQL.Interfaces;
using Prireto.Evnolia.Domain.Asset;
using Prireto.Evnolia.Services.API.Interfaces;
using Prireto.Evnolia.Services.API.Interfaces.Vehicle;
using Prireto.Integration.MQTT.Domain;
using Prireto.Integration.Odoo.DataAccess.Interfaces;
using Prireto.Integration.Odoo.DataAccess.PostgreSQL.Interfaces;
using Quartz;
using OdooVehicle = Prireto.Integration.Odoo.API.Domain.Vehicle.Vehicle;

namespace Prireto.Evnolia.Tests;

/// <summary>
/// Onboarding and vehicle sync through the host, on vehicles with numbers of their own (an asset type of the test takes
/// them) removed after each test; the outside servers' answers (onboarding list API, Odoo) are files the tests put under
/// stubs/www, where the file server stands.
/// </summary>
[Collection(HostCollection.Name)]
public class OnboardingSyncTests(HostFixture host)
{
    /// <summary>
    /// Path under Www at which the file server answers for the onboarding list API. Without the
    /// file the API gives no answer.
    /// </summary>
    private const string OnboardingListFile = "api/twh/onboarding-list";

    /// <summary>
    /// Found once, the first time the class is used, and shared by all its instances.
    /// </summary>
    internal static readonly string Www = FindWww();

    /// <summary>
    /// Three numbers from 900,000,000 to 999,999,999. The first two are the asset type's fleet ids,
    /// and the third is taken by no asset type of the test.
    /// </summary>
    private readonly string[] _vehicleNos = Enumerable.Range(0, 3).Select(_ => Random.Shared.Next(900_000_000, 1_000_000_000).ToString()).ToArray();

    private IVehicleOnboardingServices Onboarding => host.Get<IVehicleOnboardingServices>();

    private static string FindWww()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(directory.FullName, "stubs", "www")))
        {
            directory = directory.Parent!;
        }

        return Path.Combine(directory.FullName, "stubs", "www");
    }

    /// <summary>
    /// Creates missing directories first, so nested stub paths such as odoo/api/vehicles/… can be
    /// written.
    /// </summary>
    private static void WriteFile(string path, string content)
    {
        var file = Path.Combine(Www, path);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, content);
    }

    /// <summary>
    /// Does nothing when the file is absent, so cleanup can run whether or not a test wrote it.
    /// </summary>
    private static void DeleteFile(string path)
    {
        if (File.Exists(Path.Combine(Www, path)))
        {
            File.Delete(Path.Combine(Www, path));
        }
    }

    /// <summary>
    /// Reads up to 101 times, 100 ms apart. On success it returns the value that passed. After the
    /// last read it asserts done, so a timeout fails with that value in the message.
    /// </summary>
    private static async Task<T> WaitForAsync<T>(Func<Task<T>> read, Func<T, bool> done)
    {
        for (var attempt = 0; ; attempt++)
        {
            var value = await read();
            if (done(value) || attempt == 100)
            {
                Assert.True(done(value), $"still {value} after 10 s");
                return value;
            }

            await Task.Delay(100);
        }
    }

    /// <summary>
    /// Uses the default scheduler from ISchedulerFactory.
    /// </summary>
    private async Task TriggerJobAsync(string name, string group) =>
        await (await host.Get<ISchedulerFactory>().GetScheduler()).TriggerJob(new JobKey(name, group));

    private async Task<VehicleDto> LoadVehicleAsync(string vehicleNo) =>
        (await host.Get<IVehicleDataServices>().GetVehicleByIdAsync(vehicleNo, false)).Value;

    /// <summary>Adds an asset type that takes the test's first two vehicle numbers (and <paramref name="vehicleNo"/> as a stored
    /// vehicle), runs the test, then removes them (with their products) and the onboarding list.</summary>
    private async Task WithVehiclesAsync(Func<AssetTypeDto, Task> test, string? vehicleNo = null)
    {
        await using var context = host.Get<IEvnoliaAssetDataContextFactory>().Create();
        var assetType = new AssetTypeDto { Class = "Bus", Type = $"BUS-{_vehicleNos[0]}", ConfigId = 1, FleetIds = string.Join(",", _vehicleNos[..2]) };
        context.AssetTypes.Add(assetType);
        await context.SaveChangesAsync();
        try
        {
            if (vehicleNo is not null)
            {
                // A row named "stored" exists before the test, so the calls under test update a
                // stored vehicle rather than add one.
                context.Vehicles.Add(new VehicleDto { Id = vehicleNo, Name = "stored", AssetTypeId = assetType.Id });
                await context.SaveChangesAsync();
            }

            await test(assetType);
        }
        finally
        {
            // Vehicles are deleted by any of the three numbers, which also covers those a test
            // added through sync. The asset type goes last because the vehicles reference it.
            DeleteFile(OnboardingListFile);
            await context.Vehicles.Where(x => _vehicleNos.Contains(x.Id)).ExecuteDeleteAsync();
            await context.AssetTypes.Where(x => x.Id == assetType.Id).ExecuteDeleteAsync();
        }
    }

    /// <summary>
    /// With $$ the single braces stay literal JSON and {{…}} interpolates. The list is an object
    /// keyed by vehicle number, holding values such as "nan" and "NA".
    /// </summary>
    private void WriteOnboardingList(string vehicleNo) => WriteFile(OnboardingListFile, $$"""
        { "{{vehicleNo}}": { "Vehicle": "{{vehicleNo}}", "Date": "2026-12-01", "Depot": "North", "Validator OK": "nan",
          "Validator NOK": "V2", "R5 Package": "5.1", "R5 IP": "127.0.0.2", "R1 Package": "", "R1 IP": "NA", "Status": "Onboarded" } }
        """);

    [Fact]
    public Task Vehicle_takes_its_latest_row_of_the_onboarding_Excel_file() => WithVehiclesAsync(async _ =>
    {
        var vehicleNo = _vehicleNos[0];
        const string file = "/tmp/evnolia/onboarding.xlsx"; // Application:WorkingDirectory and OnboardingInfoSettings:FileName
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        using (var workbook = new XLWorkbook())
        {
            var sheet = workbook.AddWorksheet("Vehicles");
            // A header row and two rows for the same vehicle. The later row, dated 2026-12-01, is
            // the one the vehicle must take.
            sheet.Cell(1, 1).InsertData(new[]
            {
                new[] { "Vehicle", "Date", "Depot", "Status", "R5 IP", "R1 IP" },
                [vehicleNo, "2026-11-01", "South", "Old", "127.0.0.3", "127.0.0.4"],
                [vehicleNo, "2026-12-01", "North", "Onboarded", "127.0.0.2", "NA"]
            });
            workbook.SaveAs(file);
        }

        try
        {
            var result = await Onboarding.UpdateVehicleFromOnboardingExcelFileByIdAsync(vehicleNo);

            Assert.True(result.IsSuccess, result.Message);
            var vehicle = await LoadVehicleAsync(vehicleNo);
            // The values of the later row. "NA" as R1 IP comes back as null.
            Assert.Equal(("North", "Onboarded", "127.0.0.2", null), (vehicle.Depo, vehicle.Status, vehicle.R5IpAddress, vehicle.R1IpAddress));
        }
        finally
        {
            File.Delete(file);
        }
    }, _vehicleNos[0]);

    [Fact]
    public Task Vehicle_is_updated_from_the_onboarding_list_API() => WithVehiclesAsync(async _ =>
    {
        var vehicleNo = _vehicleNos[0];
        WriteOnboardingList(vehicleNo);

        var result = await Onboarding.UpdateVehicleFromOnboardingApiByIdAsync(vehicleNo);

        Assert.True(result.IsSuccess, result.Message);
        var vehicle = await LoadVehicleAsync(vehicleNo);
        // "nan" as Validator OK and "NA" as R1 IP come back as null. The other fields keep the
        // list's values.
        Assert.Equal(("North", "Onboarded", null, "V2", "5.1", "127.0.0.2", null),
            (vehicle.Depo, vehicle.Status, vehicle.ValidatorOk, vehicle.ValidatorNok, vehicle.R5PackageVersion, vehicle.R5IpAddress, vehicle.R1IpAddress));
    }, _vehicleNos[0]);

    [Fact]
    public Task Saving_the_onboarding_data_of_a_vehicle_replaces_its_products_with_those_its_devices_give() => WithVehiclesAsync(async _ =>
    {
        var vehicleNo = _vehicleNos[0];
        await using var context = host.Get<IEvnoliaAssetDataContextFactory>().Create();
        // Category, then product type, then product, each saved before the next so its generated
        // Id can be referenced.
        var category = new ProductCategoryDto { Name = $"test-{vehicleNo}" };
        context.ProductCategories.Add(category);
        await context.SaveChangesAsync();
        var productType = new ProductTypeDto { ProductNo = 987_654, Alias = "TEST", Code = $"test-{vehicleNo}", CategoryId = category.Id };
        context.ProductTypes.Add(productType);
        await context.SaveChangesAsync();
        // One product on the vehicle before the save; the save must remove it.
        context.Products.Add(new ProductDto { VehicleId = vehicleNo, ProductTypeId = productType.Id, Module = "cpu-1" });
        await context.SaveChangesAsync();
        try
        {
            // The vehicle's devices no longer give the product: no loader message, no address to read the cameras from
            var result = await Onboarding.SaveOnboardingDataByIdAsync(vehicleNo);

            Assert.True(result.IsSuccess, result.Message);
            Assert.False(await context.Products.AnyAsync(x => x.VehicleId == vehicleNo));
        }
        finally
        {
            // Deleted in the reverse order of their references: products, then type, then
            // category.
            await context.Products.Where(x => x.VehicleId == vehicleNo).ExecuteDeleteAsync();
            await context.ProductTypes.Where(x => x.Id == productType.Id).ExecuteDeleteAsync();
            await context.ProductCategories.Where(x => x.Id == category.Id).ExecuteDeleteAsync();
        }
    }, _vehicleNos[0]);

    [Fact]
    public async Task Onboarding_list_API_that_does_not_answer_is_an_error()
    {
        // With the file gone the file server has nothing at that path, so the list request fails.
        DeleteFile(OnboardingListFile);

        var result = await Onboarding.GetOnboardingDataListFromApiAsync();

        Assert.False(result.IsSuccess);
    }

    [Fact]
    public Task Onboarding_refresh_job_caches_the_list_and_a_synced_vehicle_takes_its_data() => WithVehiclesAsync(async assetType =>
    {
        var vehicleNo = _vehicleNos[0];
        WriteOnboardingList(vehicleNo);

        // The job caches each vehicle of the list under "OnboardingVehicle:" plus its number,
        // which the wait below reads.
        await TriggerJobAsync("UpdateOnboardingVehiclesJob", "main");
        var cached = await WaitForAsync(() => host.Get<ICacheService>().GetMemoryPackAsync<VehicleOnboardingData>($"OnboardingVehicle:{vehicleNo}"),
            x => x is not null);
        Assert.Equal("North", cached!.Depo);

        // The vehicle number is one of the asset type's fleet ids, so sync gives it that type,
        // along with the cached depot and R5 address.
        var result = await Onboarding.SyncVehicleAsync(new VehicleDto { Id = vehicleNo, Name = $"VIA-{vehicleNo}" });

        Assert.True(result.IsSuccess, result.Message);
        var vehicle = await LoadVehicleAsync(vehicleNo);
        Assert.Equal(($"VIA-{vehicleNo}", assetType.Id, "North", "127.0.0.2"), (vehicle.Name, vehicle.AssetTypeId, vehicle.Depo, vehicle.R5IpAddress));
    });

    [Fact]
    public Task Heartbeat_of_a_vehicle_not_known_adds_it() => WithVehiclesAsync(async assetType =>
    {
        var vehicleNo = _vehicleNos[1];

        // A heartbeat for a vehicle number that the test's asset type lists among its fleet ids.
        await host.Get<ISyncVehicleServices>().SyncVehicleAsync(new MTMqttHeartbeat { VehicleId = vehicleNo, OperatorId = "VIA" });

        var vehicle = await LoadVehicleAsync(vehicleNo);
        Assert.Equal((vehicleNo, assetType.Id), (vehicle.Id, vehicle.AssetTypeId));

        // One that no asset type takes gets the default asset type the schema ships (OperatorInfoSettings:DefaultAssetId)
        await host.Get<ISyncVehicleServices>().SyncVehicleAsync(new MTMqttHeartbeat { VehicleId = _vehicleNos[2], OperatorId = "VIA" });
        Assert.Equal(1, (await LoadVehicleAsync(_vehicleNos[2])).AssetTypeId);
    });

    [Fact]
    public async Task Odoo_refresh_job_replaces_each_operators_vehicles_and_keeps_those_Odoo_does_not_give()
    {
        // Random six-digit operator ids; the keys are "ODOO" followed by the id.
        var (refreshedId, keptId) = (Random.Shared.Next(100_000, 1_000_000), Random.Shared.Next(100_000, 1_000_000));
        var (refreshed, kept) = ($"ODOO{refreshedId}", $"ODOO{keptId}");
        var store = host.Get<IOdooCqrsDataAccessServices>();
        try
        {
            // The "-gone" vehicle is absent from the stubbed vehicles of its operator, so the
            // refresh must replace it.
            await store.AddOrUpdateVehicleAsync(new OdooVehicle { Id = $"{refreshed}-gone", Name = "gone", OperatorKey = refreshed });
            // The other operator has no vehicles file, so its stored vehicle must stay.
            await store.AddOrUpdateVehicleAsync(new OdooVehicle { Id = $"{kept}-1", Name = "kept", OperatorKey = kept });
            WriteFile("odoo/api/operators", $$"""[{ "id": {{refreshedId}}, "key": "{{refreshed}}" }, { "id": {{keptId}}, "key": "{{kept}}" }]""");
            WriteFile($"odoo/api/vehicles/{refreshedId}", $$"""
                [{ "id": "{{refreshed}}-1", "vehicleNo": "4711", "name": "{{refreshed}}-BUS-4711", "vehicleType": "Bus",
                   "connectedDevices": [{ "deviceType": "R5", "serialNo": "SN-1" }] }]
                """);

            await TriggerJobAsync("odoocqrsrefreshjob", "odoo");

            // Waits until the refreshed operator holds only the new vehicle, which also proves the
            // "-gone" one was removed.
            var vehicles = await WaitForAsync(() => store.LoadVehiclesByOperatorAsync(refreshed), x => x.Count == 1 && x[0].Id == $"{refreshed}-1");
            Assert.Equal(("4711", "SN-1"), (vehicles[0].VehicleNo, vehicles[0].ConnectedDevices[0].SerialNo));
            Assert.Equal("kept", Assert.Single(await store.LoadVehiclesByOperatorAsync(kept)).Name);
        }
        finally
        {
            DeleteFile("odoo/api/operators");
            DeleteFile($"odoo/api/vehicles/{refreshedId}");
            using var context = host.Get<IOdooCqrsDataContextFactory>().Create();
            // Removes the rows of both test operators together with the stub files, whatever the
            // outcome.
            await context.Vehicles.Where(x => x.OperatorKey == refreshed || x.OperatorKey == kept).ExecuteDeleteAsync();
        }
    }
}
