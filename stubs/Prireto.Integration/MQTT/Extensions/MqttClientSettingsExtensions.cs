// Stand-in for the maker's library Prireto.Integration.MQTT (not served by any registry): client options from the broker settings.
using MQTTnet;
using Prireto.Integration.MQTT.Domain;

namespace Prireto.Integration.MQTT.Extensions;

public static class MqttClientSettingsExtensions
{
    /// <summary>Options to connect a client to the broker of the settings (port 1883 when none is set).</summary>
    public static MqttClientOptions ToClientOptions(this MqttClientSettings settings)
    {
        var builder = new MqttClientOptionsBuilder().WithTcpServer(settings.Host, settings.Port == 0 ? null : settings.Port);
        return string.IsNullOrEmpty(settings.UserName)
            ? builder.Build()
            : builder.WithCredentials(settings.UserName, settings.Password).Build();
    }
}
