// Stand-in for the maker's library Prireto.Integration.MQTT (not served by any registry): the CCTV upload payload of a device.
// The payload a device publishes while it uploads CCTV recordings.
namespace Prireto.Integration.MQTT.Messages.Messages;

public class CctvUploadStatusPayload
{
    public string? RequestId { get; set; }
    public string? Progress { get; set; }
    public string? Status { get; set; }
    public string? Message { get; set; }
    public IList<IList<object>>? UploadFiles { get; set; }
}
