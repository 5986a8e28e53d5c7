// Stand-in for the maker's library Prireto.Integration.MQTT (not served by any registry): taking messages off the client.
using MQTTnet;
using Prireto.Integration.MQTT.Domain;

namespace Prireto.Integration.MQTT.Utils;

public static class MqttMessageParser
{
    /// <summary>The received message as topic, text payload and retain flag; null when it has no topic.</summary>
    public static RawMqttMessage? ToRawMqttMessage(MqttApplicationMessageReceivedEventArgs args)
    {
        var applicationMessage = args?.ApplicationMessage;
        if (applicationMessage is null || string.IsNullOrWhiteSpace(applicationMessage.Topic))
        {
            return null;
        }

        return new RawMqttMessage
        {
            Topic = applicationMessage.Topic,
            Payload = MqttPayloadParser.ParseToString(applicationMessage.Payload),
            Retain = applicationMessage.Retain,
            ReceivedAt = DateTime.UtcNow
        };
    }
}
