// Stand-in for the maker's library Prireto.Integration.MQTT (not served by any registry): builds command requests sent to devices.
using Prireto.Integration.MQTT.CommandRequests;
using Prireto.Integration.MQTT.Domain;
using Prireto.Integration.MQTT.Interfaces;

namespace Prireto.Integration.MQTT.Factories;

public class MqttCommandRequestFactory : IMqttCommandRequestFactory
{
    /// <summary>The topic of each command on the device's own broker.</summary>
    private static readonly Dictionary<string, string> CommandTopics = new() { ["NextStopTTS"] = "tts/cmd/next_stop" };

    private readonly IMqttClientProvider _mqttClientProvider;

    public MqttCommandRequestFactory(IMqttClientProvider mqttClientProvider)
    {
        _mqttClientProvider = mqttClientProvider;
    }

    public IMqttCommandRequest? Build(MqttClientSettings settings, string name, IList<KeyValuePair<string, string>> parameters)
    {
        string? Parameter(string key) => parameters.FirstOrDefault(x => x.Key == key).Value;

        return CommandTopics.TryGetValue(name, out var topic)
               && Parameter(nameof(MqttCommandRequestType)) == nameof(MqttCommandRequestType.PublishText)
            ? new MqttPublishTextCommandRequest(_mqttClientProvider, settings, topic, Parameter("Payload") ?? string.Empty)
            : null;
    }
}
