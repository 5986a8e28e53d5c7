// Stand-in for the maker's library Prireto.Integration.MQTT (not served by any registry): mapping stored messages.
using Prireto.Integration.MQTT.DataAccess.Domain;
using Prireto.Integration.MQTT.Domain;

namespace Prireto.Integration.MQTT.DataAccess.PostgreSQL.AppCode;

public static class MqttMessageDtoExtensions
{
    public static MTMqttMessage ToMTMqttMessage(this MqttMessageDto thisItem) => new()
    {
        Topic = thisItem.Topic,
        ParentId = thisItem.ParentId,
        OperatorId = thisItem.OperatorId,
        VehicleId = thisItem.VehicleId,
        UnitTokenId = thisItem.UnitTokenId,
        DirectionId = thisItem.DirectionId,
        XtrTopicPart1 = thisItem.XtrTopicPart1,
        XtrTopicPart2 = thisItem.XtrTopicPart2,
        MessageType = thisItem.MessageType,
        PayloadJson = thisItem.PayloadJson,
        IsValidTopic = true,
        TimeStamp = thisItem.TimeStamp,
        TimeStampTz = thisItem.TimeStampTz,
        CreateDate = thisItem.CreateDate
    };
}
