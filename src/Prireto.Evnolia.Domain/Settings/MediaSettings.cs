/*
 * Media upload limits and paths. AllowedFileMimeTypes starts empty and MaxFileSizeMB starts at
 * zero.
 */
namespace Prireto.Evnolia.Domain.Settings;

public class MediaSettings
{
    public int MaxFileSizeMB { get; set; }
    public string UploadPath { get; set; } = string.Empty;
    public string ExposePath { get; set; } = string.Empty;
    public string FileBaseUrl { get; set; } = string.Empty;
    public List<string> AllowedFileMimeTypes { get; set; } = [];
}
