// Stand-in for the maker's library Prireto.Integration.MQTT (not served by any registry): publishing through the MQTT API.
using MQTTnet;
using Prireto.Integration.MQTT.Extensions;
using Prireto.Integration.MQTT.Interfaces;
using Prireto.Integration.MQTT.Services.API.Interfaces;

namespace Prireto.Integration.MQTT.Services.API.Services;

/// <summary>Publishes a message on the broker of the settings.</summary>
public class MqttApiServices : IMqttApiServices
{
    private readonly IMqttClientProvider _mqttClientProvider;
    private readonly IMqttClientSettingsProvider _mqttClientSettingsProvider;

    public MqttApiServices(IMqttClientProvider mqttClientProvider, IMqttClientSettingsProvider mqttClientSettingsProvider)
    {
        _mqttClientProvider = mqttClientProvider;
        _mqttClientSettingsProvider = mqttClientSettingsProvider;
    }

    public async Task PublishMqtt(MqttApiMessage message)
    {
        using var client = _mqttClientProvider.CreateClient();
        await client.ConnectAsync(_mqttClientSettingsProvider.Get().ToClientOptions());
        await client.PublishStringAsync(message.DestinationName, message.PayloadString);
        await client.DisconnectAsync();
    }
}
