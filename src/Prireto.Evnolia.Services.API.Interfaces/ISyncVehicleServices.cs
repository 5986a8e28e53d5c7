/*
 * Contract for syncing a vehicle from one MQTT heartbeat, asynchronously.
 */
using Prireto.Integration.MQTT.Domain;

namespace Prireto.Evnolia.Services.API.Interfaces;

public interface ISyncVehicleServices
{
    Task SyncVehicleAsync(MTMqttHeartbeat heartbeat);
}
