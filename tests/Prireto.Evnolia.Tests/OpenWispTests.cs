using Microsoft.EntityFrameworkCore;
using Prireto.Evnolia.DataAccess.Domain.Asset;
using Prireto.Evnolia.DataAccess.PostgreSQL.Interfaces;
using Prireto.Evnolia.Services.API.Interfaces.Vehicle;

namespace Prireto.Evnolia.Tests;

/// <summary>
/// The OpenWisp refresh through the host: it loads the device list from the file server (stubs/www/openwisp/devices,
/// restored to an empty list after the test) every 2 s, and its snapshot goes stale 6 s after its last good load.
/// </summary>
[Collection(HostCollection.Name)]
public class OpenWispTests(HostFixture host)
{
    /// <summary>
    /// Finds stubs/www by walking up from the test binaries' folder, the same way as in
    /// OnboardingSyncTests.
    /// </summary>
    private static string DevicesFile()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(directory.FullName, "stubs", "www")))
        {
            directory = directory.Parent!;
        }

        return Path.Combine(directory.FullName, "stubs", "www", "openwisp", "devices");
    }

    private static async Task<T> WaitForAsync<T>(Func<Task<T>> read, Func<T, bool> done)
    {
        // 15 s covers the 2 s load interval plus the 6 s after which the snapshot goes stale.
        var deadline = DateTime.UtcNow.AddSeconds(15);
        var value = await read();
        while (!done(value) && DateTime.UtcNow < deadline)
        {
            await Task.Delay(200);
            value = await read();
        }

        Assert.True(done(value), $"still {value} after 15 s");
        return value;
    }

    [Fact]
    public async Task Device_list_adds_its_vehicle_online_by_OpenWisp_until_failed_loads_make_it_stale()
    {
        var vehicleNo = Random.Shared.Next(900_000_000, 1_000_000_000).ToString();
        var devicesFile = DevicesFile();
        await using var context = host.Get<IEvnoliaAssetDataContextFactory>().Create();
        // FleetIds is just this number, so the vehicle the sync adds takes this asset type.
        var assetType = new AssetTypeDto { Class = "Bus", Type = $"BUS-{vehicleNo}", ConfigId = 1, FleetIds = vehicleNo };
        context.AssetTypes.Add(assetType);
        await context.SaveChangesAsync();
        var vehicles = host.Get<IVehicleServices>();
        try
        {
            // Monitor 1 of the vehicle, online: the vehicle sync handler adds the vehicle, and OpenWisp alone (one of the
            // operator's online checks, matched by Any) makes the monitor online
            File.WriteAllText(devicesFile, $$"""[{ "name": "001-{{vehicleNo}}-1", "isOnline": true }]""");

            var vehicle = (await WaitForAsync(() => vehicles.GetVehicleByIdAsync(vehicleNo), x => x.Value?.VehicleNo == vehicleNo)).Value;
            Assert.Equal(assetType.Id, vehicle.AssetTypeId);
            var monitor = Assert.Single(vehicle.MonitorInfos);
            Assert.Equal(("mon-1", "ONLINE", true), (monitor.Name, monitor.IsOnline, monitor.IsOnlineOpenWisp));

            // OpenWisp no longer answers: the last snapshot goes stale and its devices no longer count online
            File.Delete(devicesFile);
            // With the file gone every load fails. Once the last good snapshot is 6 s old, the
            // monitor must turn OFFLINE.
            await WaitForAsync(() => vehicles.GetVehicleByIdAsync(vehicleNo), x => x.Value.MonitorInfos.Single().IsOnline == "OFFLINE");
        }
        finally
        {
            // The file is put back as an empty list, so later loads succeed instead of failing.
            File.WriteAllText(devicesFile, "[]\n");
            await context.Vehicles.Where(x => x.Id == vehicleNo).ExecuteDeleteAsync();
            await context.AssetTypes.Where(x => x.Id == assetType.Id).ExecuteDeleteAsync();
        }
    }
}
