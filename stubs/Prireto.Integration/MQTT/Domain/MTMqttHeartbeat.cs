// Stand-in for the maker's library Prireto.Integration.MQTT (not served by any registry): the latest heartbeat of a device.
using Newtonsoft.Json.Linq;

namespace Prireto.Integration.MQTT.Domain;

/// <summary>
/// A heartbeat message. Its payload carries <c>uptime</c> (seconds) and a <c>warnings</c> array.
/// </summary>
public class MTMqttHeartbeat : MTMqttMessage
{
    public MTMqttHeartbeat()
    {
    }

    public MTMqttHeartbeat(MTMqttMessage message)
    {
        MTMqttMessageCopier.CopyTo(message, this);
        LastUpdate = message.CreateDate;

        var payload = MTMqttMessageCopier.TryParse(message.PayloadJson);
        if (payload is null)
        {
            return;
        }

        Uptime = long.TryParse(payload["uptime"]?.ToString(), out var uptime) ? uptime : 0;
        WarningCount = payload["warnings"] is JArray warnings ? warnings.Count : 0;
    }

    public DateTime LastUpdate { get; set; }
    public long Uptime { get; set; }
    public int WarningCount { get; set; }
}
