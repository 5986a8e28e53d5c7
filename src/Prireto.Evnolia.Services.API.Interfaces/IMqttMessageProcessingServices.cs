/*
 * Contract for processing one MQTT message for a named operator, sync or async, reporting the
 * outcome as Response<bool>.
 */
using Prireto.Common.Core;
using Prireto.Integration.MQTT.Domain;

namespace Prireto.Evnolia.Services.API.Interfaces;

public interface IMqttMessageProcessingServices
{
    Response<bool> ProcessMqttMessage(MTMqttMessage message, string operatorName);
    Task<Response<bool>> ProcessMqttMessageAsync(MTMqttMessage mqttMessage, string operatorName);
}
