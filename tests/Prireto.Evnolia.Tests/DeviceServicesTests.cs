using Microsoft.EntityFrameworkCore;
using Prireto.Common.Core.Configuration;
using Prireto.Common.Core.Enums;
using Prireto.Common.Scheduler.Interfaces;
using Prireto.Evnolia.DataAccess.Domain.Asset;
using Prireto.Evnolia.DataAccess.Interfaces;
using Prireto.Evnolia.DataAccess.PostgreSQL.Interfaces;
using Prireto.Evnolia.Domain.Cctv;
using Prireto.Evnolia.Services.API.Domain;
using Prireto.Evnolia.Services.API.Interfaces;
using Prireto.Evnolia.Services.API.Interfaces.Vehicle;
using Prireto.Integration.MQTT.DataAccess.AppCode;
using Prireto.Integration.MQTT.DataAccess.Interfaces;
using Prireto.Integration.MQTT.DataAccess.PostgreSQL;
using Prireto.Integration.MQTT.DataAccess.PostgreSQL.Interfaces;
using Prireto.Integration.MQTT.Domain;
using Prireto.Integration.MQTT.Messages;
using Quartz;
using SlimMessageBus;

namespace Prireto.Evnolia.Tests;

/// <summary>
/// The on-board device services against the device stand-in (stubs/device/server.py on 127.0.0.2 answering from stubs/device/answers,
/// SCP in /tmp/evnolia-device), each test on a vehicle id of its own; its logs, files and rows are removed afterwards.
/// </summary>
[Collection(HostCollection.Name)]
public class DeviceServicesTests(HostFixture host) : IAsyncLifetime
{
    /// <summary>
    /// The services write logs, scripts and downloads here, so the paths built below must match
    /// their layout.
    /// </summary>
    private const string WorkingDirectory = "/tmp/evnolia/";
    /// <summary>
    /// Root of the device's file system as seen from the test machine; uploaded files land beneath
    /// it.
    /// </summary>
    private const string DeviceSandbox = "/tmp/evnolia-device";
    /// <summary>
    /// Read by the R1 and R5 update routines as the list of devices to find before installing. It
    /// is written by the update tests and deleted after every test.
    /// </summary>
    private const string IpPlan = WorkingDirectory + "device_ip_plan.csv";
    /// <summary>
    /// "D" followed by eight hex characters gives a short vehicle id unique to this test instance.
    /// </summary>
    private readonly string _vehicleId = "D" + Guid.NewGuid().ToString("N")[..8];

    private VehicleIp Device => new() { VehicleId = _vehicleId, IpAddress = "127.0.0.2" };

    private IVehicleDeviceServices Devices => host.Get<IVehicleDeviceServices>();

    /// <summary>
    /// Log path per router type and vehicle. With an empty file name it yields the folder, which is
    /// used for existence checks and cleanup.
    /// </summary>
    private string Log(string type, string file) => $"{WorkingDirectory}logs/{type}/{_vehicleId}/{file}";

    public Task InitializeAsync()
    {
        Directory.CreateDirectory(WorkingDirectory);
        return Task.CompletedTask;
    }

    public async Task DisposeAsync()
    {
        // Only existing folders are deleted, because most tests create at most one of them.
        foreach (var path in new[] { Log("r1", ""), Log("r5", ""), $"{WorkingDirectory}cctv/recordings/{_vehicleId}" }.Where(Directory.Exists))
        {
            Directory.Delete(path, true);
        }

        File.Delete($"{WorkingDirectory}remote_cmd_{_vehicleId}.log");
        File.Delete(IpPlan);
        // Deletes the vehicle before the asset type it references through AssetTypeId.
        await using var context = host.Get<IEvnoliaAssetDataContextFactory>().Create();
        await context.UiccProperties.Where(x => x.VehicleId == _vehicleId).ExecuteDeleteAsync();
        await context.Vehicles.Where(x => x.Id == _vehicleId).ExecuteDeleteAsync();
        await context.AssetTypes.Where(x => x.Type == _vehicleId).ExecuteDeleteAsync();
        await using var cctv = host.Get<ICctvUploadRequestDataContextFactory>().Create();
        await cctv.CctvUploadRequests.Where(x => x.VehicleId == _vehicleId).ExecuteDeleteAsync();
        // Cast to the concrete context to reach LatestHeartbeatRecords.
        using var mqtt = (MqttDataContext)host.Get<IMqttDataContextFactory>().Create();
        await mqtt.LatestHeartbeatRecords.Where(x => x.VehicleId == _vehicleId).ExecuteDeleteAsync();
    }

    /// <summary>Stores the vehicle, of an asset type of its own, with the addresses of its R5 and R1 routers.</summary>
    private async Task AddVehicleAsync(string r5IpAddress, string r1IpAddress)
    {
        await using var context = host.Get<IEvnoliaAssetDataContextFactory>().Create();
        // The asset type is named after the vehicle id so cleanup can find it. It is saved first
        // because the vehicle needs its generated Id.
        var assetType = new AssetTypeDto { Class = "Bus", Type = _vehicleId, ConfigId = 1, FleetIds = _vehicleId };
        context.AssetTypes.Add(assetType);
        await context.SaveChangesAsync();
        context.Vehicles.Add(new VehicleDto { Id = _vehicleId, Name = _vehicleId, AssetTypeId = assetType.Id, R5IpAddress = r5IpAddress, R1IpAddress = r1IpAddress });
        await context.SaveChangesAsync();
    }

    [Fact]
    public void Ntp_update_uploads_its_script_to_the_device_past_one_it_cannot_reach()
    {
        var script = WorkingDirectory + "ntp/ntpupdate.sh";
        Directory.CreateDirectory(WorkingDirectory + "ntp");
        // The vehicle id in the content makes the file unique to this run, so the comparison below
        // proves this test's upload.
        File.WriteAllText(script, $"#!/bin/sh\n# {_vehicleId}\n");
        try
        {
            // No SSH server stands on 127.0.0.3
            Assert.True(Devices.UpdateNtpVehicles([new() { VehicleId = _vehicleId, IpAddress = "127.0.0.3" }, Device]).Value);
            // The script must arrive unchanged in the sandbox's /tmp even though the first device
            // in the batch could not be reached.
            Assert.Equal(File.ReadAllText(script), File.ReadAllText(DeviceSandbox + "/tmp/ntpupdate.sh"));
        }
        finally
        {
            Directory.Delete(WorkingDirectory + "ntp", true);
            File.Delete(DeviceSandbox + "/tmp/ntpupdate.sh");
        }
    }

    [Fact]
    public async Task Remote_command_returns_the_device_answer()
    {
        // On success the command's output is in Value.Content.
        var response = await Devices.ExecuteRemoteCommandAsync(Device, "cat /opt/mnp/config/.masterConfig.xml | grep bus_id");

        Assert.Equal(ResponseLevel.Success, response.ResponseLevel);
        Assert.Contains("<bus_id>1001</bus_id>", response.Value.Content);
    }

    [Fact]
    public async Task Remote_command_the_device_fails_is_a_warning_with_its_message()
    {
        var response = await Devices.ExecuteRemoteCommandAsync(Device, "cat /opt/mnp/config/missing.json");

        // A command the device fails comes back as Warning, with the device's error text in
        // Message.
        Assert.Equal(ResponseLevel.Warning, response.ResponseLevel);
        Assert.Contains("No such file or directory", response.Message);
    }

    [Fact]
    public void R1_state_check_logs_the_router_answers()
    {
        // The router's replies are written to the vehicle's r1 execute.log.
        Assert.True(Devices.CheckR1StateVehicles([Device]).Value);

        var log = File.ReadAllText(Log("r1", "execute.log"));
        Assert.Contains("openNDS Status", log);
        Assert.Contains("agree_continue_lp.sh", log);
    }

    [Fact]
    public async Task Modem_checks_log_the_R5_and_R1_modem_answers()
    {
        // The R5 check runs synchronously and the R1 modem check asynchronously. Each writes its
        // own modem log, checked below by a reply line that differs between the two routers.
        Devices.CheckR5StateVehicles([Device]);
        await Devices.DoCheckR1ModemStateAsync(Device);

        Assert.Contains("+QPRTPARA: 4,1", File.ReadAllText(Log("r5", "R5_flash_modem_execute.log")));
        Assert.Contains("+QPRTPARA: 4,2", File.ReadAllText(Log("r1", "R1_flash_modem_execute.log")));
    }

    [Fact]
    public void R1_update_checks_the_router_installs_and_checks_again()
    {
        // The plan lists only the R1 LAN entry, so the pre-install check finds every listed device
        // and the install goes ahead.
        File.WriteAllText(IpPlan, "Type,Module,Name,IpAddress\nR1,Router,R1 LAN,192.168.1.101\n");

        Devices.AutomaticMnpxR1RemoteUpdateVehicles([Device]);

        var log = File.ReadAllText(Log("r1", "execute.log"));
        Assert.Contains("Install [cat /tmp/update/result] is success", log);
        Assert.Contains("Finish install TWS R1 1.0.0", log);
        Assert.Contains("+QPRTPARA: 4,1", File.ReadAllText(Log("r1", "post_execute.log")));
    }

    [Fact]
    public void R1_update_stops_before_installing_when_a_device_of_the_IP_plan_is_missing()
    {
        // The second entry cannot be found, so the update must stop before "Start install" and
        // never write a post-execute log.
        File.WriteAllText(IpPlan, "Type,Module,Name,IpAddress\nR1,Router,R1 LAN,192.168.1.101\nR1,TFT,Display 9,192.168.1.199\n");

        Devices.AutomaticMnpxR1RemoteUpdateVehicles([Device]);

        var log = File.ReadAllText(Log("r1", "execute.log"));
        Assert.Contains("IP Address [192.168.1.199] for [Display 9] can't be found", log);
        Assert.DoesNotContain("Start install", log);
        Assert.False(File.Exists(Log("r1", "post_execute.log")));
    }

    [Fact]
    public void R5_update_leaves_a_vehicle_that_is_awake()
    {
        // The device reports itself awake, so under the default setting the update skips it. It
        // still reports success and creates no r5 log folder.
        Assert.True(Devices.AutomaticMnpxR5RemoteUpdateVehicles([Device]).Value);

        Assert.False(Directory.Exists(Log("r5", "")));
    }

    [Fact]
    public async Task R5_update_taking_awake_vehicles_checks_the_router_installs_and_checks_again()
    {
        await AddVehicleAsync("127.0.0.2", "");
        File.WriteAllText(IpPlan, "Type,Module,Name,IpAddress\nR5,Router,R5 LAN,192.168.1.102\n");
        // The stand-in never sleeps: the update takes awake vehicles for the test
        const string onlySleepVehicle = "R5AutoRemoteUpdateSettings:OnlySleepVehicle";
        // Changes the shared configuration in memory and restores the old value in finally, so
        // other tests keep the default.
        var settings = ConfigurationHelper.Get();
        var setting = settings[onlySleepVehicle];
        settings[onlySleepVehicle] = "false";
        try
        {
            Devices.AutomaticMnpxR5RemoteUpdateVehicles([Device]);
        }
        finally
        {
            settings[onlySleepVehicle] = setting;
        }

        var log = File.ReadAllText(Log("r5", "execute.log"));
        Assert.Contains("Finish install TWS R5 5.0.0", log);
        Assert.Contains("/dev/sda1", File.ReadAllText(Log("r5", "post_execute.log")));
    }

    [Fact]
    public void Remote_wakeup_runs_the_keep_wakeup_script_and_turns_the_ignition_on()
    {
        // Ignition commands expected after the keep-wakeup script. They are matched with EndsWith,
        // so whatever precedes them on a log line is ignored.
        const string ignition = "curl 10.13.201.60:54321/?cmd=AA && curl 10.13.201.60:54321/?cmd=SU";
        // Counts the lines already in the shared command log so only the commands sent by this
        // test are checked.
        var sent = File.ReadAllLines(DeviceSandbox + "/commands.log").Length;

        Assert.True(Devices.RunRemoteWakeupVehicles([Device]).Value);

        // The wakeup went through at its first attempt: a failed one is tried again
        Assert.Single(File.ReadAllLines(DeviceSandbox + "/commands.log").Skip(sent), x => x.EndsWith(ignition));
    }

    [Fact]
    public async Task Device_whose_address_is_not_the_vehicle_router_is_not_checked()
    {
        // The stored R1 address differs from the device's address, so the check skips the device
        // and no r1 log folder appears.
        await AddVehicleAsync("127.0.0.2", "127.0.0.9");

        Devices.CheckR1StateVehicles([Device]);

        Assert.False(Directory.Exists(Log("r1", "")));
    }

    [Fact]
    public async Task Recordings_are_listed_counted_by_camera_and_taken_from_a_period()
    {
        await AddVehicleAsync("127.0.0.2", "");
        var recordings = host.Get<IRecordingServices>();

        // The device holds three recordings, two from cam1 and one from cam2. The 08:05 to 09:00
        // period drops the 08:00 recording and keeps only the one named for 08:10.
        Assert.Equal(3, (await recordings.GetRecordingsByVehicleIdAsync(_vehicleId)).Value.List.Count);
        Assert.Equal(new Dictionary<string, int> { ["cam1"] = 2, ["cam2"] = 1 }, (await recordings.GetRecordingsCountByVehicleIdAsync(_vehicleId)).Value);
        var period = await recordings.GetRecordingsRangeAsync(new RecordingModel
        {
            VehicleId = _vehicleId, BeginDate = new DateTime(2026, 12, 10, 8, 5, 0), EndDate = new DateTime(2026, 12, 10, 9, 0, 0)
        });
        Assert.Equal(["20261210081000_busid_1001_cam1_0002.mp4"], Assert.Single(period.Value).Value);
    }

    [Fact]
    public async Task Recordings_of_an_unknown_vehicle_are_not_found()
    {
        var response = await host.Get<IRecordingServices>().GetRecordingsByVehicleIdAsync(_vehicleId);

        // Without AddVehicleAsync the vehicle is unknown, which is reported at Info level with a
        // not-found message.
        Assert.Equal((ResponseLevel.Info, $"Vehicle {_vehicleId} not found"), (response.ResponseLevel, response.Message));
    }

    [Fact]
    public async Task Upload_progress_listing_the_files_copies_them_from_the_vehicle()
    {
        await AddVehicleAsync("127.0.0.2", "");
        await using (var context = host.Get<ICctvUploadRequestDataContextFactory>().Create())
        {
            // The stored request matches the event's request id and primary VCG. Without it the
            // event copies nothing, as the test below that publishes for an unstored request
            // shows.
            context.CctvUploadRequests.Add(new CctvUploadRequest { RequestId = _vehicleId, VehicleId = _vehicleId, PrimaryVcg = "vcg-1-5" });
            await context.SaveChangesAsync();
        }

        // The event names the file by bus id, camera and start time, while the device names it
        // differently. The copy's content must equal this file, so the service locates the
        // on-device recording from those parts.
        var source = DeviceSandbox + "/mnt/cameraRecord/recordings/20261210080000_busid_1001_cam1_0001.mp4";
        Directory.CreateDirectory(Path.GetDirectoryName(source)!);
        File.WriteAllText(source, "recording " + _vehicleId);
        try
        {
            const string name = "via_1001_cam1_20261210080000.mp4";
            await host.Get<IMessageBus>().Publish(new MqttStatusCctvUploadProgressEvent
            {
                VehicleId = _vehicleId, UnitTokenId = "vcg-1-5", RequestId = _vehicleId, Progress = "100", Status = "done",
                UploadFiles = [[name, new FileInfo(source).Length]]
            });

            Assert.Equal(File.ReadAllText(source), File.ReadAllText($"{WorkingDirectory}cctv/recordings/{_vehicleId}/vcg-1-5/{name}"));
            // A request listing the same name and size counts that file as uploaded once the copy
            // exists.
            var request = new CctvUploadRequest { VehicleId = _vehicleId, PrimaryVcg = "vcg-1-5", FileList = { [name] = new FileInfo(source).Length } };
            Assert.Equal(1, (await host.Get<IRecordingServices>().CountUploadedRecordingsAsync(request)).Value);
        }
        finally
        {
            File.Delete(source);
        }
    }

    [Fact]
    public async Task Upload_of_files_the_vehicle_does_not_hold_fails()
    {
        await AddVehicleAsync("127.0.0.2", "");
        var request = new CctvUploadRequest
        {
            RequestId = _vehicleId, VehicleId = _vehicleId, PrimaryVcg = "vcg-1-5", FileList = { ["via_1001_cam1_20261210070000.mp4"] = 10 }
        };

        // No recording on the device matches the requested name, so the upload fails at Error
        // level.
        var response = await host.Get<IRecordingServices>().UploadRecordingsAsync(request, new Progress<int>());

        Assert.Equal((ResponseLevel.Error, "All files not found"), (response.ResponseLevel, response.Message));
    }

    [Fact]
    public async Task Upload_progress_of_a_request_that_is_not_stored_copies_nothing()
    {
        await AddVehicleAsync("127.0.0.2", "");

        await host.Get<IMessageBus>().Publish(new MqttStatusCctvUploadProgressEvent
        {
            VehicleId = _vehicleId, UnitTokenId = "vcg-1-5", RequestId = _vehicleId, UploadFiles = [["via_1001_cam1_20261210080000.mp4", 10]]
        });

        // With no request stored under this id, the event is ignored and the vehicle's recordings
        // folder is never created.
        Assert.False(Directory.Exists($"{WorkingDirectory}cctv/recordings/{_vehicleId}"));
    }

    [Fact]
    public async Task Uicc_collection_job_stores_the_SIM_of_an_online_vehicle()
    {
        await AddVehicleAsync("127.0.0.2", "");
        // A heartbeat built from a topic carrying the vehicle id and upserted as the latest one,
        // so the job treats the vehicle as online.
        var heartbeat = MqttMessageBuilder.BuildFromRaw(new RawMqttMessage
        {
            Topic = $"mt/VIA/{_vehicleId}/mon-1/1/heartbeat", Payload = """{"uptime": 60}""", ReceivedAt = DateTime.UtcNow
        })!;
        await host.Get<IMqttDataAccessServices>().UpsertLatestHeartbeatMessageAsync(new MTMqttHeartbeat(heartbeat));

        // Triggering only schedules the job, so the loop below polls for up to 30 seconds until
        // four UICC properties are stored.
        await host.Get<ISchedulerProviderService>().GetScheduler("test").TriggerJob(new JobKey("CollectUiccJob", "main"));

        var uicc = host.Get<IUiccPropertyDataServices>();
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while ((await uicc.GetByVehicleIdAsync(_vehicleId)).Value.Count < 4 && DateTime.UtcNow < deadline)
        {
            await Task.Delay(200);
        }

        // Keyed by property name, each value paired with the device type it was read from.
        var properties = (await uicc.GetByVehicleIdAsync(_vehicleId)).Value.ToDictionary(x => x.Name, x => (x.DeviceType, x.Value));
        Assert.Equal(("R5", "8931080019071234567"), properties["iccid"]);
        Assert.Equal(("R5", "KPN"), properties["operator_name"]);
    }
}
