// Stand-in for the maker's library Prireto.Integration.MQTT (not served by any registry): creates MQTTnet clients.
using MQTTnet;
using Prireto.Integration.MQTT.Interfaces;

namespace Prireto.Integration.MQTT.Services;

/// <summary>
/// Creates a new, not yet connected MQTTnet v5 client per call; the caller connects it with options built from the
/// broker settings (<see cref="IMqttClientSettingsProvider"/>) and disposes it.
/// </summary>
public class MqttClientProvider : IMqttClientProvider
{
    private readonly MqttClientFactory _mqttClientFactory = new();

    public IMqttClient CreateClient()
    {
        return _mqttClientFactory.CreateMqttClient();
    }
}
