namespace Prireto.Evnolia.Domain.Cctv;

/// <summary>A request to copy files from a vehicle's CCTV: file names with their expected sizes.</summary>
public class CctvUploadRequest
{
    public string RequestId { get; set; } = string.Empty;
    public string VehicleId { get; set; } = string.Empty;
    public CctvUploadRequestType UploadType { get; set; }
    public string PrimaryVcg { get; set; } = string.Empty;
    public IDictionary<string, long> FileList { get; set; } = new Dictionary<string, long>();
}
