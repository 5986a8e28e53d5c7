// Stand-in for the maker's library Prireto.Integration.GTFS (not served by any registry): the feed services and their settings.
using Prireto.Integration.GTFS.Domain;
using TransitRealtime;

namespace Prireto.Integration.GTFS.Interfaces;

/// <summary>Downloads the operator's feeds.</summary>
public interface IGTFSServices
{
    /// <summary>The body at <paramref name="url"/>; fails when the server does not answer with success.</summary>
    Task<byte[]> DownloadAsync(string url, CancellationToken cancellationToken = default);

    /// <summary>The GTFS-realtime feed of the vehicle positions and trip updates (<see cref="GTFSServicesSettings.RealtimeFeedUrl"/>).</summary>
    Task<FeedMessage> LoadRealtimeFeedAsync(CancellationToken cancellationToken);

    /// <summary>The GTFS-realtime feed of the service alerts (<see cref="GTFSServicesSettings.AlertFeedUrl"/>).</summary>
    Task<FeedMessage> LoadAlertFeedAsync(CancellationToken cancellationToken);
}

public interface IGTFSServicesSettingsProvider
{
    GTFSServicesSettings Get();
}
