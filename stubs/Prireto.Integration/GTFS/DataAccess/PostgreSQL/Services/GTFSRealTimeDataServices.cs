// Stand-in for the maker's library Prireto.Integration.GTFS (not served by any registry): stores the realtime feeds and removes the old ones.
using Google.Protobuf;
using Prireto.Integration.GTFS.DataAccess.Interfaces;
using Prireto.Integration.GTFS.DataAccess.PostgreSQL.Interfaces;
using TransitRealtime;

namespace Prireto.Integration.GTFS.DataAccess.PostgreSQL.Services;

/// <summary>The realtime feeds as received, in gtfs.realtime_feeds.</summary>
public class GTFSRealTimeDataServices : IGTFSRealTimeDataWriteServices, IGTFSDataCleanupServices
{
    private readonly IGTFSDataReadContextFactory _contextFactory;

    public GTFSRealTimeDataServices(IGTFSDataReadContextFactory contextFactory)
    {
        _contextFactory = contextFactory;
    }

    public async Task AddFeedAsync(FeedMessage feed)
    {
        await using var context = await _contextFactory.CreateAsync();
        await context.ExecuteAsync("INSERT INTO gtfs.realtime_feeds (feed) VALUES ($1)", feed.ToByteArray());
    }

    public async Task<int> DeleteRealtimeFeedsBeforeAsync(DateTime before)
    {
        await using var context = await _contextFactory.CreateAsync();
        return await context.ExecuteAsync("DELETE FROM gtfs.realtime_feeds WHERE received_at < $1", before);
    }
}
