/*
 * Tests the MQTT library's PostgreSQL storage through its queue worker and its cleanup job. Build
 * parses a raw topic and payload into a message. Tests feed heartbeats into a queue, or save
 * messages directly. StoredHeartbeatsAsync polls for a vehicle's latest heartbeats, and
 * RemoveVehicleAsync deletes its heartbeat records, online periods and messages in finally.
 */
using Microsoft.EntityFrameworkCore;
using Prireto.Integration.MQTT.DataAccess.AppCode;
using Prireto.Integration.MQTT.DataAccess.Interfaces;
using Prireto.Integration.MQTT.DataAccess.PostgreSQL;
using Prireto.Integration.MQTT.DataAccess.PostgreSQL.Interfaces;
using Prireto.Integration.MQTT.Domain;
using Prireto.Common.Scheduler.Interfaces;
using Prireto.Evnolia.DataAccess.PostgreSQL.Interfaces;
using Prireto.Evnolia.Domain.Cctv;
using Prireto.Evnolia.Services.API.Domain;
using Prireto.Evnolia.Services.API.Interfaces;
using Prireto.Evnolia.Services.API.Services;
using Prireto.Integration.MQTT.Messages;
using Quartz;

namespace Prireto.Evnolia.Tests;

/// <summary>The MQTT library's stored messages in PostgreSQL, on vehicles with unique ids each test removes.</summary>
[Collection(HostCollection.Name)]
public class MqttTests(HostFixture host)
{
    private static string NewVehicleId() => $"mqtt-test-{Guid.NewGuid():N}";

    /// <summary>
    /// The ! asserts that BuildFromRaw returns a message for these topics.
    /// </summary>
    private static MTMqttMessage Build(string topic, string payload) =>
        MqttMessageBuilder.BuildFromRaw(new RawMqttMessage { Topic = topic, Payload = payload, ReceivedAt = DateTime.UtcNow })!;

    private async Task RemoveVehicleAsync(string vehicleId)
    {
        using var context = (MqttDataContext)host.Get<IMqttDataContextFactory>().Create();
        await context.LatestHeartbeatRecords.Where(x => x.VehicleId == vehicleId).ExecuteDeleteAsync();
        await context.OnlinePeriods.Where(x => x.VehicleId == vehicleId).ExecuteDeleteAsync();
        await context.Messages.Where(x => x.VehicleId == vehicleId).ExecuteDeleteAsync();
    }

    /// <summary>The vehicle's latest heartbeats once a queue worker has stored any (waiting up to 30 s).</summary>
    private async Task<IList<MTMqttHeartbeat>> StoredHeartbeatsAsync(string vehicleId)
    {
        var dataAccess = host.Get<IMqttDataAccessServices>();
        IList<MTMqttHeartbeat> stored = [];
        // Up to 60 reads 500 ms apart (30 s), each after a pause, until at least one heartbeat is
        // stored.
        for (var i = 0; i < 60 && stored.Count == 0; i++)
        {
            await Task.Delay(500);
            stored = await dataAccess.LoadLatestHeartbeatsByVehicleAsync("VIA", vehicleId);
        }

        return stored;
    }

    [Fact]
    public async Task Queue_worker_stores_the_queued_heartbeats_in_batches()
    {
        var vehicleId = NewVehicleId();
        // The device segment of the topic is a new GUID; the payload's uptime of 45 is the value
        // checked.
        var heartbeat = new MTMqttHeartbeat(Build($"mt/via/{vehicleId}/{Guid.NewGuid()}/cpu/heartbeat", """{"uptime": 45}"""));
        try
        {
            // Enqueued on the host's own queue, so the host's worker has to store it.
            host.Get<IProcessQueue<MqttWorkItem>>().Enqueue(new HeartbeatWorkItem(heartbeat));

            Assert.Equal(45, Assert.Single(await StoredHeartbeatsAsync(vehicleId)).Uptime);
        }
        finally
        {
            await RemoveVehicleAsync(vehicleId);
        }
    }

    [Fact]
    public async Task Queue_worker_goes_on_after_an_upload_progress_its_consumer_fails_on()
    {
        var vehicleId = NewVehicleId();
        var heartbeat = new MTMqttHeartbeat(Build($"mt/via/{vehicleId}/{Guid.NewGuid()}/cpu/heartbeat", """{"uptime": 46}"""));
        await using (var context = host.Get<ICctvUploadRequestDataContextFactory>().Create())
        {
            // The request id equals the vehicle id, so the progress event below refers to this
            // stored request.
            context.CctvUploadRequests.Add(new CctvUploadRequest { RequestId = vehicleId, VehicleId = vehicleId, PrimaryVcg = "vcg-1-5" });
            await context.SaveChangesAsync();
        }

        // A worker of its own on its own queue, joined as the host joins its own
        var queue = new ChannelProcessQueue<MqttWorkItem>();
        // The queue is passed in explicitly, so this worker reads only the queue made above.
        using var worker = ActivatorUtilities.CreateInstance<ProcessQueueWorker>(host.Services, queue);
        await worker.StartAsync(CancellationToken.None);
        try
        {
            // A progress listing a file twice, which its consumer fails on, then a heartbeat
            const string name = "via_1001_cam1_20261210080000.mp4";
            // The heartbeat is queued after the failing progress event, so its storage shows the
            // worker carried on.
            queue.Enqueue(new CctvUploadWorkItem(new MqttStatusCctvUploadProgressEvent { VehicleId = vehicleId, RequestId = vehicleId, UploadFiles = [[name, 10], [name, 10]] }));
            queue.Enqueue(new HeartbeatWorkItem(heartbeat));

            Assert.Equal(46, Assert.Single(await StoredHeartbeatsAsync(vehicleId)).Uptime);
        }
        finally
        {
            // The worker stops before the cleanup, so it writes nothing after the rows are
            // deleted.
            await worker.StopAsync(CancellationToken.None);
            await using var context = host.Get<ICctvUploadRequestDataContextFactory>().Create();
            await context.CctvUploadRequests.Where(x => x.VehicleId == vehicleId).ExecuteDeleteAsync();
            await RemoveVehicleAsync(vehicleId);
        }
    }

    [Fact]
    public async Task Cleanup_job_removes_messages_older_than_the_retention()
    {
        var vehicleId = NewVehicleId();
        var old = Build($"mt/via/{vehicleId}/{Guid.NewGuid()}/cpu/status", """{"state": "old"}""");
        // Thirty days back; the test expects this to be past the retention, while the recent
        // message keeps its fresh date.
        old.CreateDate = DateTime.UtcNow.AddDays(-30);
        var recent = Build($"mt/via/{vehicleId}/{Guid.NewGuid()}/cpu/status", """{"state": "recent"}""");
        try
        {
            await host.Get<IMqttDataAccessServices>().SaveMessagesBatchAsync([old, recent]);

            // The job the MQTT listener schedules at its start
            await host.Get<ISchedulerProviderService>().GetScheduler("MqttTests").TriggerJob(new JobKey("cleanupoldmqttmessages", "mqtt"));

            using var context = (MqttDataContext)host.Get<IMqttDataContextFactory>().Create();
            // Both messages were saved, so the count starts at 2. It is polled every 250 ms for up
            // to 10 s until one remains.
            var left = 2;
            for (var attempt = 0; attempt < 40 && left != 1; attempt++)
            {
                await Task.Delay(250);
                left = await context.Messages.CountAsync(x => x.VehicleId == vehicleId);
            }

            // SingleAsync fails if none or both remain, and the one left must carry the recent
            // payload.
            Assert.Equal(recent.PayloadJson, (await context.Messages.SingleAsync(x => x.VehicleId == vehicleId)).PayloadJson);
        }
        finally
        {
            await RemoveVehicleAsync(vehicleId);
        }
    }
}
