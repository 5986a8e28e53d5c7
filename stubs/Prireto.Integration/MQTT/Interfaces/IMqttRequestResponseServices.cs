// Stand-in for the maker's library Prireto.Integration.MQTT (not served by any registry): request/response services.
using Prireto.Common.Core;

namespace Prireto.Integration.MQTT.Interfaces;

public interface IMqttRequestResponseServices
{
    /// <summary>Sends <paramref name="command"/> to <c>{address}/req/{command}</c> and gives the answer on <c>{address}/res/{command}</c>.</summary>
    Response<string> Request(string address, string command);
}

public interface IMqttCommandResponseServices
{
    /// <summary>Sends the command and reads the device's JSON answer as <typeparamref name="T"/>.</summary>
    Response<T> Execute<T>(string address, string command) where T : class;
}

public interface IMqttLowLevelRequestResponseServices
{
    /// <summary>Publishes an empty request and waits for the first message on the response topic.</summary>
    Task<Response<string>> RequestAsync(string requestTopic, string responseTopic, TimeSpan timeout);
}
