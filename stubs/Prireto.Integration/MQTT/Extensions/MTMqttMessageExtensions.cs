// Stand-in for the maker's library Prireto.Integration.MQTT (not served by any registry): classifying device messages.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Prireto.Integration.MQTT.Domain;
using Prireto.Integration.MQTT.Enums;
using Prireto.Integration.MQTT.Messages;
using Prireto.Integration.MQTT.Messages.Messages;

namespace Prireto.Integration.MQTT.Extensions;

public static class MTMqttMessageExtensions
{
    /// <summary>
    /// The kind of the message, read from its message type (the last part of the topic):
    /// <c>heartbeat</c>, <c>alert</c>/<c>alerts</c>, <c>cctv_upload</c>/<c>upload</c> (not a request),
    /// <c>services</c> and <c>versions</c>.
    /// </summary>
    public static MqttMessageType GetMessageType(this MTMqttMessage thisItem)
    {
        var messageType = thisItem.MessageType.ToLowerInvariant();
        switch (messageType)
        {
            case "heartbeat":
                return MqttMessageType.Heartbeat;
            case "alert":
            case "alerts":
                return MqttMessageType.Alert;
            case "services":
                return MqttMessageType.DeviceServiceStatus;
            case "versions":
                return MqttMessageType.DeviceVersion;
            case "cctv_upload":
            case "upload":
                return IsRequest(thisItem) ? MqttMessageType.Other : MqttMessageType.CctvUpload;
            default:
                return MqttMessageType.Other;
        }
    }

    public static bool IsHeartbeat(this MTMqttMessage thisItem) => thisItem.GetMessageType() == MqttMessageType.Heartbeat;

    public static bool IsAlert(this MTMqttMessage thisItem) => thisItem.GetMessageType() == MqttMessageType.Alert;

    public static bool IsCctvUploadMessage(this MTMqttMessage thisItem) => thisItem.GetMessageType() == MqttMessageType.CctvUpload;

    public static bool IsDeviceServiceStatus(this MTMqttMessage thisItem) => thisItem.GetMessageType() == MqttMessageType.DeviceServiceStatus;

    /// <summary>The upload progress the device reports in the message payload.</summary>
    public static MqttStatusCctvUploadProgressEvent ToCctvUploadProgressEvent(this MTMqttMessage thisItem)
    {
        var payload = ReadPayload(thisItem.PayloadJson);

        return new MqttStatusCctvUploadProgressEvent
        {
            OperatorId = thisItem.OperatorId,
            VehicleId = thisItem.VehicleId,
            UnitTokenId = thisItem.UnitTokenId,
            RequestId = payload?.RequestId ?? string.Empty,
            Progress = payload?.Progress ?? string.Empty,
            Status = payload?.Status ?? string.Empty,
            Message = payload?.Message ?? string.Empty,
            UploadFiles = payload?.UploadFiles ?? [],
            CreateDate = thisItem.CreateDate
        };
    }

    private static bool IsRequest(MTMqttMessage thisItem) =>
        thisItem.XtrTopicPart1.Equals("req", StringComparison.OrdinalIgnoreCase);

    /// <summary>Reads the payload whether its keys are written as <c>request_id</c> or <c>requestId</c>.</summary>
    private static CctvUploadStatusPayload? ReadPayload(string payloadJson)
    {
        if (string.IsNullOrWhiteSpace(payloadJson))
        {
            return null;
        }

        try
        {
            if (JToken.Parse(payloadJson) is not JObject payload)
            {
                return null;
            }

            var normalized = new JObject();
            foreach (var property in payload.Properties())
            {
                normalized[property.Name.Replace("_", string.Empty)] = property.Value;
            }

            return normalized.ToObject<CctvUploadStatusPayload>();
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
