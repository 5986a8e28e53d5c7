// Stand-in for the maker's library Prireto.Integration.MQTT (not served by any registry): copying and reading messages.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Prireto.Integration.MQTT.Domain;

internal static class MTMqttMessageCopier
{
    public static void CopyTo(MTMqttMessage source, MTMqttMessage target)
    {
        target.Topic = source.Topic;
        target.ParentId = source.ParentId;
        target.OperatorId = source.OperatorId;
        target.VehicleId = source.VehicleId;
        target.UnitTokenId = source.UnitTokenId;
        target.DirectionId = source.DirectionId;
        target.XtrTopicPart1 = source.XtrTopicPart1;
        target.XtrTopicPart2 = source.XtrTopicPart2;
        target.MessageType = source.MessageType;
        target.PayloadJson = source.PayloadJson;
        target.Retain = source.Retain;
        target.IsValidTopic = source.IsValidTopic;
        target.TimeStamp = source.TimeStamp;
        target.TimeStampTz = source.TimeStampTz;
        target.CreateDate = source.CreateDate;
    }

    public static JObject? TryParse(string payloadJson)
    {
        if (string.IsNullOrWhiteSpace(payloadJson))
        {
            return null;
        }

        try
        {
            return JToken.Parse(payloadJson) as JObject;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
