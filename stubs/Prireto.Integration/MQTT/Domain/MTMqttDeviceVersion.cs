// Stand-in for the maker's library Prireto.Integration.MQTT (not served by any registry): the version of one component of a device.
namespace Prireto.Integration.MQTT.Domain;

/// <summary>One entry of the <c>versions</c> array of a device version message.</summary>
public class MTMqttDeviceVersion
{
    public MTMqttDeviceVersion(string topic, string parentId, string operatorId, string vehicleId, string unitTokenId,
        string directionId, string componentName, string componentVersion, string componentJson, DateTime deviceTime,
        DateTimeOffset timeStampTz, DateTime createDate)
    {
        Topic = topic;
        ParentId = parentId;
        OperatorId = operatorId;
        VehicleId = vehicleId;
        UnitTokenId = unitTokenId;
        DirectionId = directionId;
        ComponentName = componentName;
        ComponentVersion = componentVersion;
        ComponentJson = componentJson;
        DeviceTime = deviceTime;
        TimeStampTz = timeStampTz;
        CreateDate = createDate;
    }

    public string Topic { get; set; } = string.Empty;
    public string ParentId { get; set; } = string.Empty;
    public string OperatorId { get; set; } = string.Empty;
    public string VehicleId { get; set; } = string.Empty;
    public string UnitTokenId { get; set; } = string.Empty;
    public string DirectionId { get; set; } = string.Empty;
    public string ComponentName { get; set; } = string.Empty;
    public string ComponentVersion { get; set; } = string.Empty;
    public string ComponentJson { get; set; } = string.Empty;
    public DateTime DeviceTime { get; set; }
    public DateTimeOffset TimeStampTz { get; set; }
    public DateTime CreateDate { get; set; }
}
