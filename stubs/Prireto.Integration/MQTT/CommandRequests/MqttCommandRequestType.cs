// Stand-in for the maker's library Prireto.Integration.MQTT (not served by any registry): the kinds of MQTT command requests.
namespace Prireto.Integration.MQTT.CommandRequests;

public enum MqttCommandRequestType
{
    PublishText
}
