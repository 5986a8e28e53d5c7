// Stand-in for the maker's library Prireto.Integration.MQTT (not served by any registry): builds command requests sent to devices.
using Prireto.Common.Core;
using Prireto.Integration.MQTT.Domain;

namespace Prireto.Integration.MQTT.Interfaces;

public interface IMqttCommandRequestFactory
{
    /// <summary>
    /// Builds the named command for the broker in <paramref name="settings"/>; the parameters carry
    /// <c>MqttCommandRequestType</c> and its arguments. Returns null for an unknown command.
    /// </summary>
    IMqttCommandRequest? Build(MqttClientSettings settings, string name, IList<KeyValuePair<string, string>> parameters);
}

public interface IMqttCommandRequest
{
    Response<bool> Execute();
}
