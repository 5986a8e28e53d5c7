// Stand-in for the maker's library Prireto.Integration.MQTT (not served by any registry): a message as the broker delivered it.
namespace Prireto.Integration.MQTT.Domain;

public class RawMqttMessage
{
    public string Topic { get; set; } = string.Empty;
    public string Payload { get; set; } = string.Empty;
    public bool Retain { get; set; }
    public DateTime ReceivedAt { get; set; }
}
