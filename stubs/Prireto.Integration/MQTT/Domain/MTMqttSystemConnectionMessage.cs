// Stand-in for the maker's library Prireto.Integration.MQTT (not served by any registry): a broker bridge connection state.
namespace Prireto.Integration.MQTT.Domain;

/// <summary>A <c>$SYS/broker/connection/{name}/state</c> message of the broker.</summary>
public class MTMqttSystemConnectionMessage
{
    public MTMqttSystemConnectionMessage(string topic, string payload)
    {
        Topic = topic;
        Payload = payload;
    }

    public string Topic { get; set; }
    public string Payload { get; set; }
}
