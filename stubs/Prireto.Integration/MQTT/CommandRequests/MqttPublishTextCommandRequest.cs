// Stand-in for the maker's library Prireto.Integration.MQTT (not served by any registry): a text published on a device's broker.
using MQTTnet;
using Prireto.Common.Core;
using Prireto.Integration.MQTT.Domain;
using Prireto.Integration.MQTT.Extensions;
using Prireto.Integration.MQTT.Interfaces;

namespace Prireto.Integration.MQTT.CommandRequests;

public class MqttPublishTextCommandRequest : IMqttCommandRequest
{
    private readonly IMqttClientProvider _mqttClientProvider;
    private readonly MqttClientSettings _settings;
    private readonly string _topic;
    private readonly string _payload;

    public MqttPublishTextCommandRequest(IMqttClientProvider mqttClientProvider, MqttClientSettings settings, string topic, string payload)
    {
        _mqttClientProvider = mqttClientProvider;
        _settings = settings;
        _topic = topic;
        _payload = payload;
    }

    public Response<bool> Execute()
    {
        using var client = _mqttClientProvider.CreateClient();
        try
        {
            client.ConnectAsync(_settings.ToClientOptions()).GetAwaiter().GetResult();
            client.PublishStringAsync(_topic, _payload).GetAwaiter().GetResult();
            client.DisconnectAsync().GetAwaiter().GetResult();
            return Response<bool>.Success(true, "", nameof(Execute));
        }
        catch (Exception exception)
        {
            return Response<bool>.Error(false, $"Publishing on [{_settings.Host}] [{_topic}] failed: {exception.Message}", nameof(Execute));
        }
    }
}
