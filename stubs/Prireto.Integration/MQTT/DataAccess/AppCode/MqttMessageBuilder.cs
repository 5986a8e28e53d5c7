// Stand-in for the maker's library Prireto.Integration.MQTT (not served by any registry): building messages from topics.
using Prireto.Integration.MQTT.Domain;

namespace Prireto.Integration.MQTT.DataAccess.AppCode;

public static class MqttMessageBuilder
{
    private const string ParentTopic = "mt";

    /// <summary>
    /// Splits the topic <c>mt/{operator}/{vehicle}/{unit token}/{direction}/{extra part 1}/{extra part 2}/...</c>
    /// into its parts; the last part is the message type. A topic is valid when it starts with <c>mt</c> and
    /// names the operator, vehicle, unit token, direction and at least one further part.
    /// </summary>
    public static MTMqttMessage? BuildFromRaw(RawMqttMessage? raw)
    {
        if (raw is null || string.IsNullOrWhiteSpace(raw.Topic))
        {
            return null;
        }

        var parts = raw.Topic.Split('/');
        var receivedAt = raw.ReceivedAt == default ? DateTime.UtcNow : raw.ReceivedAt.ToUniversalTime();

        var isValidTopic = parts.Length >= 6
                           && parts[0] == ParentTopic
                           && parts.Take(6).All(part => !string.IsNullOrWhiteSpace(part));

        return new MTMqttMessage
        {
            Topic = raw.Topic,
            ParentId = PartAt(parts, 0),
            OperatorId = PartAt(parts, 1),
            VehicleId = PartAt(parts, 2),
            UnitTokenId = PartAt(parts, 3),
            DirectionId = PartAt(parts, 4),
            XtrTopicPart1 = PartAt(parts, 5),
            XtrTopicPart2 = PartAt(parts, 6),
            MessageType = parts.Length > 5 ? parts[^1] : string.Empty,
            PayloadJson = raw.Payload,
            Retain = raw.Retain,
            IsValidTopic = isValidTopic,
            TimeStamp = receivedAt,
            TimeStampTz = new DateTimeOffset(receivedAt, TimeSpan.Zero),
            CreateDate = receivedAt
        };
    }

    private static string PartAt(string[] parts, int index) => index < parts.Length ? parts[index] : string.Empty;
}
