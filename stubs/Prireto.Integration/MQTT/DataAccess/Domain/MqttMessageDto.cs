// Stand-in for the maker's library Prireto.Integration.MQTT (not served by any registry): a stored MQTT message.
namespace Prireto.Integration.MQTT.DataAccess.Domain;

public class MqttMessageDto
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
    public DateTime TimeStamp { get; set; }
    public DateTimeOffset TimeStampTz { get; set; }
    public DateTime CreateDate { get; set; }
}
