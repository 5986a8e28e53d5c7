// Stand-in for the maker's library Prireto.Integration.MQTT (not served by any registry): the broker settings contract.
using Prireto.Integration.MQTT.Domain;

namespace Prireto.Integration.MQTT.Interfaces;

public interface IMqttClientSettingsProvider
{
    MqttClientSettings Get();
}
