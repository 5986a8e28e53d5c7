/*
 * Carries one upload request for a set of camera ids, with the upload type, an optional picture
 * rate, and the period start and end held as strings.
 */
using Prireto.Evnolia.Domain.Cctv;

namespace Prireto.Evnolia.Services.API.Services.AppCode;

public class MqttUploadRequestPayload
{
    public string RequestId { get; set; } = string.Empty;
    public IList<int> CameraIds { get; set; } = [];
    public CctvUploadRequestType UploadType { get; set; }
    public int? PictureRate { get; set; }
    public string PeriodStart { get; set; } = string.Empty;
    public string PeriodEnd { get; set; } = string.Empty;
}
