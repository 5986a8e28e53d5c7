/*
 * Processes one parsed MQTT message. It first applies the same skip rules as the listener's
 * IsMessageValid, then stores, syncs or publishes the message according to its kind. Each skip
 * returns an informational false response that carries the reason. Processed messages, and
 * messages dropped for a '0' vehicle id or an empty payload, return success true.
 */
using Prireto.Common.Core;
using Prireto.Integration.MQTT.DataAccess.Interfaces;
using Prireto.Integration.MQTT.Domain;
using Prireto.Integration.MQTT.Extensions;
using Prireto.Integration.MQTT.Messages;
using Prireto.Evnolia.Services.API.Interfaces;
using Microsoft.Extensions.Logging;
using SlimMessageBus;
using ILogger = Microsoft.Extensions.Logging.ILogger;

namespace Prireto.Evnolia.Services.API.Services;

public class MqttMessageProcessingServices : IMqttMessageProcessingServices
{
    private readonly IMqttDataAccessServices _mqttDataAccessServices;
    private readonly ISyncVehicleServices _syncVehicleServices;
    private readonly IMessageBus _messageBus;
    private readonly ILogger<MqttMessageProcessingServices> _logger;

    public MqttMessageProcessingServices(
        IMqttDataAccessServices mqttDataAccessServices, 
        ISyncVehicleServices syncVehicleServices,
        IMessageBus messageBus,
        ILoggerFactory loggerFactory
    )
    {
        _mqttDataAccessServices = mqttDataAccessServices;
        _syncVehicleServices = syncVehicleServices;
        _messageBus  = messageBus;
        _logger = loggerFactory.CreateLogger<MqttMessageProcessingServices>();
    }

    public Response<bool> ProcessMqttMessage(MTMqttMessage message, string operatorName)
    {
        return Response<bool>.Success(true, "", nameof(ProcessMqttMessage));
    }

    public async Task<Response<bool>> ProcessMqttMessageAsync(MTMqttMessage mqttMessage, string operatorName)
    {
        // The rules are checked in order. The first one that matches returns Info(false) with its
        // reason, and nothing is written.
        if (mqttMessage.Retain)
            return Response<bool>.Info(false, "Not handing Retain messages.", nameof(ProcessMqttMessageAsync));
        if (mqttMessage.UnitTokenId == "ack")
            return Response<bool>.Info(false, "Not handing ack messages.", nameof(ProcessMqttMessageAsync));
        if (mqttMessage.XtrTopicPart1 == "system_update")
            return Response<bool>.Info(false, "Not handing system_update.", nameof(ProcessMqttMessageAsync));
        if (mqttMessage.XtrTopicPart1 == "screenshot")
            return Response<bool>.Info(false, "Not handing screenshot.", nameof(ProcessMqttMessageAsync));
        
        // Filter out invalid topic message
        if (!mqttMessage.IsValidTopic)
            return Response<bool>.Info(false, "Not handing invalid topics.", nameof(ProcessMqttMessageAsync));

        // A message that fails this test skips all work but still reaches the Success(true) return
        // below, unlike the skips above.
        if (!mqttMessage.VehicleId.Equals("0") && !string.IsNullOrEmpty(mqttMessage.PayloadJson))
        {
            // The kinds are tested in order, so a message that is both a heartbeat and an alert is
            // handled only as a heartbeat.
            if (mqttMessage.IsHeartbeat())
            {
                // The three heartbeat writes run one after another. Nothing here catches
                // exceptions, so a failure in one skips the rest and propagates to the caller.
                var mqttHeartbeat = new MTMqttHeartbeat(mqttMessage);
                await _mqttDataAccessServices.UpsertLatestHeartbeatMessageAsync(mqttHeartbeat);
                await _mqttDataAccessServices.UpsertOnlinePeriodAsync(mqttHeartbeat);
                await _syncVehicleServices.SyncVehicleAsync(mqttHeartbeat);
                
            }
            else if (mqttMessage.IsAlert())
            {
                await _mqttDataAccessServices.UpsertLatestAlertMessageAsync(new MTMqttAlert(mqttMessage));
            }
            else if (mqttMessage.IsCctvUploadMessage())
            {
                // CCTV upload progress is published as an event on the message bus instead of
                // being stored here.
                await _messageBus.Publish(mqttMessage.ToCctvUploadProgressEvent());
            }
            else
            {
                // all others
                await _mqttDataAccessServices.SaveMessageAsync(mqttMessage);
            }
        }

        return Response<bool>.Success(true, "", nameof(ProcessMqttMessageAsync));
    }
}
