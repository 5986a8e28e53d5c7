// Stand-in for the maker's library Prireto.Integration.NDOV (not served by any registry): the settings of the NDOV jobs.
namespace Prireto.Integration.NDOV.Domain;

public class NdovServicesSettings
{
    /// <summary>The Dutch time zone (IANA or Windows id) of the timetable import and of the operating days.</summary>
    public string TimeZoneInfo { get; set; } = string.Empty;

    /// <summary>The address of the timetable feed (a zip of KV1 tables).</summary>
    public string TimetableUrl { get; set; } = string.Empty;

    /// <summary>The address of the realtime feed of the vehicles' KV6 messages, read every <see cref="Kv6PollingIntervalSeconds"/>.</summary>
    public string Kv6FeedUrl { get; set; } = string.Empty;

    public int Kv6PollingIntervalSeconds { get; set; }

    public bool SendAvmsPayload { get; set; }
    public int RepeatCleanupOldDataMin { get; set; }
}
