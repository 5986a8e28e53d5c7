using System.Text.Json.Serialization;

namespace Prireto.Evnolia.Services.API.Domain.Maintenance;

/// <summary>The payload of a heartbeat status message: the heartbeats of the unit's subdevices.</summary>
public class HeartbeatStatusPayloadJson
{
    [JsonPropertyName("subdevice_heartbeats")]
    public List<SubdeviceHeartbeat>? SubdeviceHeartbeats { get; set; }
}

public class SubdeviceHeartbeat
{
    [JsonPropertyName("name")]
    public string? Name { get; set; }

    [JsonPropertyName("xstatus")]
    public string? Xstatus { get; set; }
}
