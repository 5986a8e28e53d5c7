/*
 * Options for CCTV uploads: one source directory, separate target directories for snapshots,
 * screenshots and recordings, and integer limits for retries, expiry and cache lifetime.
 */
namespace Prireto.Evnolia.Domain.Settings;

public class CctvUploadSettings
{
    public int RepeatCheckFailedJobIntervalMin { get; set; }
    public string SourceDirectory { get; set; } = string.Empty;
    public string TargetSnapshotsDirectory { get; set; } = string.Empty;
    public string TargetScreenshotsDirectory { get; set; } = string.Empty;
    public string TargetRecordingsDirectory { get; set; } = string.Empty;
    public int MaxRetriedRequest { get; set; }
    public int ExpiredHours { get; set; }
    public int CacheTTLMinutes { get; set; }
}
