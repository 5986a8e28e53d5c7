// Stand-in for the maker's library Prireto.Integration.MQTT (not served by any registry): request/response with devices over the broker.
using MQTTnet;
using Newtonsoft.Json;
using Prireto.Common.Core;
using Prireto.Integration.MQTT.Extensions;
using Prireto.Integration.MQTT.Interfaces;
using Prireto.Integration.MQTT.Utils;

namespace Prireto.Integration.MQTT.Services;

/// <summary>A device part (<c>mt/{operator}/{vehicle}/{unit token}/{cpu|mcu}</c>) answers a request within 5 seconds.</summary>
public class MqttRequestResponseServices : IMqttRequestResponseServices
{
    public static readonly TimeSpan ResponseTimeout = TimeSpan.FromSeconds(5);

    private readonly IMqttLowLevelRequestResponseServices _lowLevelRequestResponseServices;

    public MqttRequestResponseServices(IMqttLowLevelRequestResponseServices lowLevelRequestResponseServices)
    {
        _lowLevelRequestResponseServices = lowLevelRequestResponseServices;
    }

    public Response<string> Request(string address, string command) =>
        _lowLevelRequestResponseServices.RequestAsync($"{address}/req/{command}", $"{address}/res/{command}", ResponseTimeout)
            .GetAwaiter().GetResult();
}

public class MqttCommandResponseServices : IMqttCommandResponseServices
{
    private readonly IMqttRequestResponseServices _requestResponseServices;

    public MqttCommandResponseServices(IMqttRequestResponseServices requestResponseServices)
    {
        _requestResponseServices = requestResponseServices;
    }

    public Response<T> Execute<T>(string address, string command) where T : class
    {
        var response = _requestResponseServices.Request(address, command);
        if (!response.IsSuccess)
        {
            return Response<T>.Error(response.Message, nameof(Execute));
        }

        try
        {
            var value = JsonConvert.DeserializeObject<T>(response.Value);
            return value is null
                ? Response<T>.Error($"Empty answer from [{address}] to [{command}]", nameof(Execute))
                : Response<T>.Success(value, "", nameof(Execute));
        }
        catch (JsonException exception)
        {
            return Response<T>.Error($"Unreadable answer from [{address}] to [{command}]: {exception.Message}", nameof(Execute));
        }
    }
}

public class MqttLowLevelRequestResponseServices : IMqttLowLevelRequestResponseServices
{
    private readonly IMqttClientProvider _mqttClientProvider;
    private readonly IMqttClientSettingsProvider _mqttClientSettingsProvider;

    public MqttLowLevelRequestResponseServices(IMqttClientProvider mqttClientProvider,
        IMqttClientSettingsProvider mqttClientSettingsProvider)
    {
        _mqttClientProvider = mqttClientProvider;
        _mqttClientSettingsProvider = mqttClientSettingsProvider;
    }

    public async Task<Response<string>> RequestAsync(string requestTopic, string responseTopic, TimeSpan timeout)
    {
        using var client = _mqttClientProvider.CreateClient();
        var answer = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        client.ApplicationMessageReceivedAsync += args =>
        {
            answer.TrySetResult(MqttPayloadParser.ParseToString(args.ApplicationMessage.Payload));
            return Task.CompletedTask;
        };

        try
        {
            await client.ConnectAsync(_mqttClientSettingsProvider.Get().ToClientOptions());
            await client.SubscribeAsync(responseTopic);
            await client.PublishStringAsync(requestTopic, string.Empty);
            return Response<string>.Success(await answer.Task.WaitAsync(timeout), "", nameof(RequestAsync));
        }
        catch (Exception exception)
        {
            var message = exception is TimeoutException
                ? $"No answer on [{responseTopic}] within {timeout.TotalSeconds} seconds"
                : exception.Message;
            return Response<string>.Error(message, nameof(RequestAsync));
        }
        finally
        {
            if (client.IsConnected)
            {
                await client.DisconnectAsync();
            }
        }
    }
}
