// Stand-in for the maker's library Prireto.Integration.MQTT (not served by any registry): the stored latest heartbeat of a device.
namespace Prireto.Integration.MQTT.DataAccess.Domain;

public class LatestHeartbeatDto
{
    public string VehicleId { get; set; } = string.Empty;
    public DateTime LastUpdate { get; set; }
}
