// Stand-in for the maker's library Prireto.Integration.MQTT (not served by any registry): a message received from a vehicle.
namespace Prireto.Integration.MQTT.Domain;

/// <summary>
/// A message published by an on-board device. The topic reads
/// <c>mt/{operator}/{vehicle}/{unit token}/{direction}/{extra part 1}/{extra part 2}/...</c>;
/// its last part is the message type.
/// </summary>
public class MTMqttMessage
{
    public string Topic { get; set; } = string.Empty;
    public string ParentId { get; set; } = string.Empty;
    public string OperatorId { get; set; } = string.Empty;
    public string VehicleId { get; set; } = string.Empty;
    public string UnitTokenId { get; set; } = string.Empty;
    public string DirectionId { get; set; } = string.Empty;
    public string XtrTopicPart1 { get; set; } = string.Empty;
    public string XtrTopicPart2 { get; set; } = string.Empty;
    public string MessageType { get; set; } = string.Empty;
    public string PayloadJson { get; set; } = string.Empty;
    public bool Retain { get; set; }
    public bool IsValidTopic { get; set; }
    public DateTime TimeStamp { get; set; }
    public DateTimeOffset TimeStampTz { get; set; }
    public DateTime CreateDate { get; set; }
}
