// Stand-in for the maker's library Prireto.Integration.MQTT (not served by any registry): creates MQTT clients.
using MQTTnet;

namespace Prireto.Integration.MQTT.Interfaces;

public interface IMqttClientProvider
{
    IMqttClient CreateClient();
}
