/*
 * Tests the maintenance dashboard services and the host's MQTT listener, each on a vehicle made
 * for that test. InitializeAsync stores an asset type and a vehicle. DisposeAsync deletes them
 * together with any heartbeats, online periods and messages stored for the vehicle. Dashboard
 * tests run the save-cache step and then the build step again and again until this vehicle's line
 * shows the expected status. They read the line through GenerateDashboardDataAsync or the SignalR
 * hub at /hubs/mqtt.
 */
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.EntityFrameworkCore;
using MQTTnet;
using Prireto.Evnolia.DataAccess.Domain.Asset;
using Prireto.Evnolia.DataAccess.PostgreSQL.Interfaces;
using Prireto.Evnolia.Services.API.Domain.Maintenance;
using Prireto.Evnolia.Services.API.Interfaces;
using Prireto.Evnolia.Services.API.Services;
using Prireto.Integration.MQTT.DataAccess.Interfaces;
using Prireto.Integration.MQTT.DataAccess.PostgreSQL;
using Prireto.Integration.MQTT.DataAccess.PostgreSQL.Interfaces;
using Prireto.Integration.MQTT.Interfaces;

namespace Prireto.Evnolia.Tests;

/// <summary>The maintenance dashboard and the MQTT listener of the host, on a vehicle of its own removed after each test.</summary>
[Collection(HostCollection.Name)]
public class MaintenanceTests(HostFixture host) : IAsyncLifetime
{
    /// <summary>
    /// xUnit makes a new instance per test, so each test gets its own nine-character id. It serves
    /// as vehicle id, name, asset type and MQTT client id.
    /// </summary>
    private readonly string _vehicleId = "M" + Guid.NewGuid().ToString("N")[..8];

    public async Task InitializeAsync()
    {
        await using var context = host.Get<IEvnoliaAssetDataContextFactory>().Create();
        var assetType = new AssetTypeDto { Class = "Bus", Type = _vehicleId, ConfigId = 1 };
        context.AssetTypes.Add(assetType);
        // The vehicle is added only after this save, so assetType.Id holds the key stored for the
        // type.
        await context.SaveChangesAsync();
        context.Vehicles.Add(new VehicleDto { Id = _vehicleId, Name = _vehicleId, AssetTypeId = assetType.Id });
        await context.SaveChangesAsync();
    }

    public async Task DisposeAsync()
    {
        await using var context = host.Get<IEvnoliaAssetDataContextFactory>().Create();
        // The vehicle goes before the asset type it refers to through AssetTypeId.
        await context.Vehicles.Where(x => x.Id == _vehicleId).ExecuteDeleteAsync();
        await context.AssetTypes.Where(x => x.Type == _vehicleId).ExecuteDeleteAsync();
        // The factory's result is cast to MqttDataContext to reach the sets deleted from below.
        using var mqtt = (MqttDataContext)host.Get<IMqttDataContextFactory>().Create();
        await mqtt.LatestHeartbeatRecords.Where(x => x.VehicleId == _vehicleId).ExecuteDeleteAsync();
        await mqtt.OnlinePeriods.Where(x => x.VehicleId == _vehicleId).ExecuteDeleteAsync();
        await mqtt.Messages.Where(x => x.VehicleId == _vehicleId).ExecuteDeleteAsync();
    }

    [Fact]
    public async Task Dashboard_built_from_a_unit_heartbeat_is_pushed_to_the_hub_clients()
    {
        var maintenance = host.Get<IMaintenanceDashboardServices>();
        // The fixture binds port 0, so the address the server actually listens on is read here.
        var address = host.App.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        await using var connection = new HubConnectionBuilder().WithUrl(address + "/hubs/mqtt").Build();
        // RunContinuationsAsynchronously keeps the test's continuation off the thread that runs
        // the hub callback.
        var pushed = new TaskCompletionSource<MaintenanceDashboard>(TaskCreationOptions.RunContinuationsAsynchronously);
        connection.On<List<MaintenanceDashboard>>("ReceiveMaintenanceDashboardData", dashboards =>
        {
            // The background worker may push this vehicle's line before the heartbeat below is taken in
            if (dashboards.FirstOrDefault(x => x.VehicleId == _vehicleId && x.R5_SYS8_G3A?.Status != "NA") is { } line) pushed.TrySetResult(line);
        });
        await connection.StartAsync();

        await maintenance.RefetchConfigDataIntervalAsync();
        // A unit's heartbeat published on the broker: the host's MQTT listener hands it to the dashboard
        var settings = host.Get<IMqttClientSettingsProvider>().Get();
        // Acts as the unit, connecting with the vehicle id as its client id.
        using var device = host.Get<IMqttClientProvider>().CreateClient();
        await device.ConnectAsync(new MqttClientOptionsBuilder().WithTcpServer(settings.Host, settings.Port).WithClientId(_vehicleId).Build());
        // One subdevice with xstatus "0". The assertion expects OK for R5_SYS8_G3A, NA for
        // R5_CPU_C9A, which no message reports, and ALERT for SYSTEM_OK.
        await device.PublishStringAsync($"mt/VIA/{_vehicleId}/vcg-1-5/cpu/status/heartbeat",
            """{"subdevice_heartbeats": [{"name": "sys-1-1- mcu", "xstatus": "0"}]}""");
        // Up to 50 rounds with 200 ms pauses (about 10 s). Each round saves the cache before
        // building the dashboard.
        for (var attempt = 0; attempt < 50 && !pushed.Task.IsCompleted; attempt++)
        {
            await maintenance.RunSaveCacheAsync();
            await maintenance.RunBuildDashboardAsync();
            await Task.Delay(200);
        }

        // If no line was pushed during the loop, this fails with a timeout after one more second.
        var dashboard = await pushed.Task.WaitAsync(TimeSpan.FromSeconds(1));
        Assert.Equal(("OK", "NA", "ALERT"), (dashboard.R5_SYS8_G3A!.Status, dashboard.R5_CPU_C9A!.Status, dashboard.SYSTEM_OK!.Status));
        // The pushed vehicle also appears in the data fetched on request.
        Assert.Contains((await maintenance.GenerateDashboardDataAsync()).Value, x => x.VehicleId == _vehicleId);
    }

    [Fact]
    public async Task Dashboard_checks_the_gateway_wifi_disk_and_cameras_of_the_vehicle_routers()
    {
        await using (var context = host.Get<IEvnoliaAssetDataContextFactory>().Create())
        {
            await context.Vehicles.Where(x => x.Id == _vehicleId)
                .ExecuteUpdateAsync(x => x.SetProperty(v => v.R5IpAddress, "127.0.0.2").SetProperty(v => v.R1IpAddress, "127.0.0.2"));
        }

        var maintenance = host.Get<IMaintenanceDashboardServices>();
        await maintenance.RefetchConfigDataIntervalAsync();

        // Each check waits SSHInterval after its device, so they are started, not awaited; the disk and cameras need the gateway
        _ = maintenance.RunCheckGatewayAsync();
        // The disk and camera checks need the gateway, so the other two are started only after the
        // gateway shows OK.
        await DashboardLineAsync(x => x.GATEWAY!.Status == "OK");
        _ = maintenance.RunCheckWiFiAsync();
        _ = maintenance.RunCheckSSHAsync();
        var line = await DashboardLineAsync(x => x.WIFI!.Status == "OK" && x.R5_SSD_256G!.Status == "OK");
        // Cameras 1 and 2 must be OK and camera 3 NA.
        Assert.Equal(("OK", "OK", "NA"), (line.CAMERA_1!.Status, line.CAMERA_2!.Status, line.CAMERA_3!.Status));
    }

    /// <summary>
    /// Each attempt saves the cache, builds the dashboard and reads this vehicle's line. It returns
    /// once done holds, or at attempt 100, when the assertion fails with the line as JSON ("null"
    /// if it is missing).
    /// </summary>
    private async Task<MaintenanceDashboard> DashboardLineAsync(Func<MaintenanceDashboard, bool> done)
    {
        var maintenance = host.Get<IMaintenanceDashboardServices>();
        for (var attempt = 0; ; attempt++)
        {
            await maintenance.RunSaveCacheAsync();
            await maintenance.RunBuildDashboardAsync();
            var line = (await maintenance.GenerateDashboardDataAsync()).Value.FirstOrDefault(x => x.VehicleId == _vehicleId);
            // && binds before ||, so the loop ends either when the line meets the condition or at
            // attempt 100.
            if (line is not null && done(line) || attempt == 100)
            {
                Assert.True(line is not null && done(line), System.Text.Json.JsonSerializer.Serialize(line));
                // Reached only when the assertion above passed, so line is not null here.
                return line!;
            }

            await Task.Delay(200);
        }
    }

    [Fact]
    public async Task Listener_stopped_with_the_host_does_not_connect_again()
    {
        var address = host.App.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        await using var connection = new HubConnectionBuilder().WithUrl(address + "/hubs/mqtt").Build();
        var connected = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        connection.On("Connected", () => connected.TrySetResult());
        await connection.StartAsync();

        // A listener of its own, joined as the host joins its own; after a lost connection it connects again in 5 s
        var listener = ActivatorUtilities.CreateInstance<MqttBackgroundListenerService>(host.Services);
        await listener.StartAsync(CancellationToken.None);
        await listener.StopAsync(CancellationToken.None);

        // Waits 8 s, longer than the 5 s reconnect delay. If WhenAny returns the delay task, no
        // "Connected" arrived.
        Assert.NotSame(connected.Task, await Task.WhenAny(connected.Task, Task.Delay(TimeSpan.FromSeconds(8))));
    }

    [Fact]
    public async Task Heartbeat_published_on_the_broker_is_stored_by_the_listener()
    {
        var settings = host.Get<IMqttClientSettingsProvider>().Get();
        using var device = host.Get<IMqttClientProvider>().CreateClient();
        await device.ConnectAsync(new MqttClientOptionsBuilder().WithTcpServer(settings.Host, settings.Port).WithClientId(_vehicleId).Build());
        // The uptime of 42 in the payload is the value expected back from storage.
        await device.PublishStringAsync($"mt/VIA/{_vehicleId}/mon-1/1/heartbeat", """{"uptime": 42}""");

        var heartbeats = host.Get<IMqttDataAccessServices>();
        var deadline = DateTime.UtcNow.AddSeconds(15);
        // Polls every 200 ms for up to 15 s until the listener has stored a heartbeat.
        while ((await heartbeats.LoadLatestHeartbeatsByVehicleAsync("VIA", _vehicleId)).Count == 0 && DateTime.UtcNow < deadline)
        {
            await Task.Delay(200);
        }

        Assert.Equal(42, Assert.Single(await heartbeats.LoadLatestHeartbeatsByVehicleAsync("VIA", _vehicleId)).Uptime);
    }
}
