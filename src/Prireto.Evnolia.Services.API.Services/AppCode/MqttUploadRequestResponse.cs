/*
 * Carries the reply to an upload request: its id, progress, status and message text, plus
 * uploaded-file rows held as lists of untyped values.
 */
namespace Prireto.Evnolia.Services.API.Services.AppCode;

public class MqttUploadRequestResponse
{
    public string RequestId { get; set; } = string.Empty;
    public string Progress { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public IList<IList<object>> UploadFiles { get; set; } = [];

}
