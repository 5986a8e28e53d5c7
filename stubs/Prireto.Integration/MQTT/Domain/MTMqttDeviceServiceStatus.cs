// Stand-in for the maker's library Prireto.Integration.MQTT (not served by any registry): the status of one service on a device.
namespace Prireto.Integration.MQTT.Domain;

/// <summary>One entry of the <c>services</c> array of a device service status message.</summary>
public class MTMqttDeviceServiceStatus
{
    public MTMqttDeviceServiceStatus(MTMqttMessage message, string serviceName, string serviceStatus, string serviceVersion,
        string serviceJson, DateTime deviceTime)
    {
        Topic = message.Topic;
        OperatorId = message.OperatorId;
        VehicleId = message.VehicleId;
        UnitTokenId = message.UnitTokenId;
        ServiceName = serviceName;
        ServiceStatus = serviceStatus;
        ServiceVersion = serviceVersion;
        ServiceJson = serviceJson;
        DeviceTime = deviceTime;
        CreateDate = message.CreateDate;
    }

    public string Topic { get; set; } = string.Empty;
    public string OperatorId { get; set; } = string.Empty;
    public string VehicleId { get; set; } = string.Empty;
    public string UnitTokenId { get; set; } = string.Empty;
    public string ServiceName { get; set; } = string.Empty;
    public string ServiceStatus { get; set; } = string.Empty;
    public string ServiceVersion { get; set; } = string.Empty;
    public string ServiceJson { get; set; } = string.Empty;
    public DateTime DeviceTime { get; set; }
    public DateTime CreateDate { get; set; }
}
