namespace Prireto.Evnolia.Domain.Cctv;

/// <summary>What a CCTV upload request asks for: recordings or snapshots.</summary>
public enum CctvUploadRequestType
{
    Recording,
    Snapshot
}
