// Stand-in for the maker's library Prireto.Integration.MQTT (not served by any registry): the progress of a CCTV upload.
// Put on the message bus for the upload handler.
namespace Prireto.Integration.MQTT.Messages;

public class MqttStatusCctvUploadProgressEvent
{
    public string OperatorId { get; set; } = string.Empty;
    public string VehicleId { get; set; } = string.Empty;
    public string UnitTokenId { get; set; } = string.Empty;
    public string RequestId { get; set; } = string.Empty;
    public string Progress { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;

    /// <summary>The files the device uploads, each as [file name, size].</summary>
    public IList<IList<object>> UploadFiles { get; set; } = [];

    public DateTime CreateDate { get; set; }
}
