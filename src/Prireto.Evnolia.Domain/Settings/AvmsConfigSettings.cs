/*
 * Payload options for AVMS. All default to zero, false or empty except StopsPerDisplay, which
 * starts at 3.
 */
namespace Prireto.Evnolia.Domain.Settings;

public class AvmsConfigSettings
{
    public int TimeoutSeconds { get; set; }
    public bool WritePayloadToFile { get; set; }
    public string PayloadDirectory { get; set; } = string.Empty;
    public bool UseGtfsAsSource { get; set; }
    public bool IsDynamicFeedAvmsList { get; set; }
    public int StopsPerDisplay { get; set; } = 3;
}
