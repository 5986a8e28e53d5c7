namespace Prireto.Evnolia.DataAccess.Interfaces;

/// <summary>The cached GTFS data.</summary>
public interface IGtfsDataProvider
{
    /// <summary>Evicts the cache entries older than their time to live; returns how many were evicted.</summary>
    int EvictExpiredCache(TimeSpan shortTimeToLive, TimeSpan mediumTimeToLive, TimeSpan longTimeToLive);
}
