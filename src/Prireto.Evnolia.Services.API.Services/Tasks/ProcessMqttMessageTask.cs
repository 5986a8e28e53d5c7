/*
 * Wraps one queued job whose payload is a JSON-serialized MTMqttMessage and hands the decoded
 * message, with the operator name, to the injected processing service. Job data and operator are
 * fixed at construction, so each instance runs one job. ExecuteAsync and Execute take the same
 * path, one awaiting the service and one blocking on it. Both catch every exception, log it, and
 * return true whether or not processing happened.
 */
using System.Text.Json;
using Prireto.Integration.MQTT.Domain;
using Prireto.Evnolia.Services.API.Interfaces;
using Microsoft.Extensions.Logging;

namespace Prireto.Evnolia.Services.API.Services.Tasks;

public class ProcessMqttMessageTask
{
    private IMqttMessageProcessingServices _mqttMessageProcessingServices;

    private string _jobData;
    private string _operatorName;

    private readonly ILogger<ProcessMqttMessageTask> _logger;

    public ProcessMqttMessageTask(IMqttMessageProcessingServices mqttMessageProcessingServices, string jobData, string operatorName, ILoggerFactory loggerFactory)
    {
        _mqttMessageProcessingServices = mqttMessageProcessingServices;
        _jobData = jobData;
        _operatorName = operatorName;

        _logger = loggerFactory.CreateLogger<ProcessMqttMessageTask>();
    }

    public async Task<bool> ExecuteAsync()
    {
        try
        {
            // Deserialize gives null when the payload is the JSON literal null; malformed JSON
            // throws instead and ends in the catch block below.
            var mqttMessageOnline = JsonSerializer.Deserialize<MTMqttMessage>(_jobData);
            if (mqttMessageOnline != null)
            {
                await _mqttMessageProcessingServices.ProcessMqttMessageAsync(mqttMessageOnline, _operatorName);
            }
            else
            {
                _logger.LogWarning("ProcessMqttMessageTask.Execute (Async) . Failed to Deserialize JobData [{jobData}.", _jobData);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error ProcessMqttMessageTask.Execute (Async) with message: [{errorMessage}]", ex.Message);
        }

        // The result is true after a warning or an error too, so callers learn of failures only
        // through the log.
        return true;
    }

    public bool Execute()
    {
        try
        {
            var mqttMessageOnline = JsonSerializer.Deserialize<MTMqttMessage>(_jobData);
            if (mqttMessageOnline != null)
            {
                // The service's synchronous method is used here, so this call blocks the caller
                // until processing ends.
                _mqttMessageProcessingServices.ProcessMqttMessage(mqttMessageOnline, _operatorName);
            }
            else
            {
                _logger.LogWarning("ProcessMqttMessageTask.Execute . Failed to Deserialize JobData [{jobData}.", _jobData);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error ProcessMqttMessageTask.Execute with message: [{errorMessage}]", ex.Message);
        }

        return true;
    }
}
