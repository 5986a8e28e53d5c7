// Stand-in for the maker's library Prireto.Integration.MQTT (not served by any registry): a message to publish.
namespace Prireto.Integration.MQTT;

public class MqttApiMessage
{
    public string DestinationName { get; set; } = string.Empty;
    public string PayloadString { get; set; } = string.Empty;
}
