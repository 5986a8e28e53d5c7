using Microsoft.EntityFrameworkCore;
using Prireto.Integration.MQTT.DataAccess.AppCode;
using Prireto.Integration.MQTT.DataAccess.Interfaces;
using Prireto.Integration.MQTT.DataAccess.PostgreSQL;
using Prireto.Integration.MQTT.DataAccess.PostgreSQL.Interfaces;
using Prireto.Integration.MQTT.Domain;

namespace Prireto.Evnolia.Tests;

/// <summary>The MQTT library's stored messages in PostgreSQL, on vehicles with unique ids each test removes.</summary>
[Collection(HostCollection.Name)]
public class MqttTests(HostFixture host)
{
    private static string NewVehicleId() => $"mqtt-test-{Guid.NewGuid():N}";

    private static MTMqttMessage Build(string topic, string payload) =>
        MqttMessageBuilder.BuildFromRaw(new RawMqttMessage { Topic = topic, Payload = payload, ReceivedAt = DateTime.UtcNow })!;

    private async Task RemoveVehicleAsync(string vehicleId)
    {
        using var context = (MqttDataContext)host.Get<IMqttDataContextFactory>().Create();
        await context.LatestHeartbeatRecords.Where(x => x.VehicleId == vehicleId).ExecuteDeleteAsync();
        await context.OnlinePeriods.Where(x => x.VehicleId == vehicleId).ExecuteDeleteAsync();
        await context.Messages.Where(x => x.VehicleId == vehicleId).ExecuteDeleteAsync();
    }

    [Fact]
    public async Task Stored_heartbeat_reads_back_as_the_latest_of_its_vehicle()
    {
        var vehicleId = NewVehicleId();
        var heartbeat = new MTMqttHeartbeat(Build($"mt/via/{vehicleId}/{Guid.NewGuid()}/cpu/heartbeat",
            """{"uptime": 120, "warnings": ["low disk"]}"""));
        try
        {
            var dataAccess = host.Get<IMqttDataAccessServices>();
            await dataAccess.UpsertLatestHeartbeatMessageAsync(heartbeat);
            await dataAccess.UpsertOnlinePeriodAsync(heartbeat);

            var stored = Assert.Single(await dataAccess.LoadLatestHeartbeatsByVehicleAsync("VIA", vehicleId));
            Assert.Equal(heartbeat.Topic, stored.Topic);
            Assert.Equal(120, stored.Uptime);
            Assert.Equal(1, stored.WarningCount);
            Assert.Contains(await dataAccess.LoadLatestHeartbeatsByOperatorAsync("VIA"), x => x.VehicleId == vehicleId);
        }
        finally
        {
            await RemoveVehicleAsync(vehicleId);
        }
    }

    [Fact]
    public async Task Grouped_messages_give_the_latest_message_of_each_topic()
    {
        var vehicleId = NewVehicleId();
        var topic = $"mt/via/{vehicleId}/{Guid.NewGuid()}/mcu/res/loader_json";
        var older = Build(topic, """{"version": 1}""");
        older.CreateDate = DateTime.UtcNow.AddMinutes(-5);
        var newer = Build(topic, """{"version": 2}""");
        try
        {
            var dataAccess = host.Get<IMqttDataAccessServices>();
            await dataAccess.SaveMessagesBatchAsync([older, newer]);

            var latest = await dataAccess.LoadLatestGroupedMessagesByCriteriaAsync(
                x => x.VehicleId == vehicleId && x.XtrTopicPart2 == "loader_json", x => x.Topic);

            Assert.Equal(newer.PayloadJson, Assert.Single(latest).PayloadJson);
        }
        finally
        {
            await RemoveVehicleAsync(vehicleId);
        }
    }
}
