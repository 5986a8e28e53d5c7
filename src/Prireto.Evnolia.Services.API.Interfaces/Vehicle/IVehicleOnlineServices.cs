/*
 * Contract for loading the latest MQTT heartbeats asynchronously.
 */
using Prireto.Integration.MQTT.Domain;

namespace Prireto.Evnolia.Services.API.Interfaces.Vehicle;

public interface IVehicleOnlineServices
{
    Task<IList<MTMqttHeartbeat>> LoadLatestHeartbeatsAsync();
}
