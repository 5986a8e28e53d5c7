// Stand-in for the maker's library Prireto.Integration.NDOV (not served by any registry): the settings of the NDOV jobs.
namespace Prireto.Integration.NDOV.Domain;

public class NdovServicesSettings
{
    /// <summary>The time zone the timetable import runs in (IANA or Windows id).</summary>
    public string TimeZoneInfo { get; set; } = string.Empty;

    public bool SendAvmsPayload { get; set; }
    public int RepeatCleanupOldDataMin { get; set; }
}
