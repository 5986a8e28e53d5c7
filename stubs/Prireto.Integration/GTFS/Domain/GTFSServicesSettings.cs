// Stand-in for the maker's library Prireto.Integration.GTFS (not served by any registry): the settings of the GTFS import jobs.
namespace Prireto.Integration.GTFS.Domain;

public class GTFSServicesSettings
{
    public bool DisableImportStaticJob { get; set; }
    public int RepeatRealtimeDownloadIntervalSec { get; set; }
    public int RepeatAlertDownloadIntervalMin { get; set; }
    public int RepeatOldRealtimeCleanupIntervalMin { get; set; }
    public bool SendAvmsPayload { get; set; }

    /// <summary>The static feed (GTFS zip).</summary>
    public string StaticFeedUrl { get; set; } = string.Empty;

    /// <summary>The GTFS-realtime feed of vehicle positions and trip updates (protobuf).</summary>
    public string RealtimeFeedUrl { get; set; } = string.Empty;

    /// <summary>The GTFS-realtime feed of service alerts (protobuf).</summary>
    public string AlertFeedUrl { get; set; } = string.Empty;
}
