// Stand-in for the maker's library Prireto.Integration.MQTT (not served by any registry): the payload of a system heartbeat.
using System.Text.Json.Serialization;

namespace Prireto.Integration.MQTT.Domain;

public class HeartbeatStatusPayloadJson
{
    [JsonPropertyName("subdevice_heartbeats")]
    public IList<SubdeviceHeartbeatPayloadJson>? SubdeviceHeartbeats { get; set; }
}

public class SubdeviceHeartbeatPayloadJson
{
    [JsonPropertyName("name")]
    public string? Name { get; set; }

    [JsonPropertyName("xstatus")]
    public string? Xstatus { get; set; }
}
