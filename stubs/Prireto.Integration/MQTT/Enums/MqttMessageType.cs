// Stand-in for the maker's library Prireto.Integration.MQTT (not served by any registry): the kinds of device messages.
namespace Prireto.Integration.MQTT.Enums;

public enum MqttMessageType
{
    Other,
    Heartbeat,
    Alert,
    CctvUpload,
    DeviceServiceStatus,
    DeviceVersion
}
