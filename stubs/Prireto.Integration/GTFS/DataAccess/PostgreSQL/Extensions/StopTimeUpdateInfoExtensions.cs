// Stand-in for the maker's library Prireto.Integration.GTFS (not served by any registry): the expected times of a stop.
using Prireto.Integration.GTFS.DataAccess.Domain;

namespace Prireto.Integration.GTFS.DataAccess.PostgreSQL.Extensions;

public static class StopTimeUpdateInfoExtensions
{
    /// <summary>
    /// The expected arrival in <paramref name="timeZone"/>: the realtime arrival time when the feed gives one, else
    /// the scheduled arrival plus the arrival delay; null when the feed gives neither. The scheduled times count
    /// from <paramref name="serviceDate"/>, today in the time zone when not given.
    /// </summary>
    public static DateTimeOffset? GetFinalExpectedArrivalTime(this StopTimeUpdateInfo thisItem, TimeZoneInfo timeZone,
        DateTimeOffset? serviceDate = null) =>
        GetFinalExpectedTime(thisItem.ExpectedArrivalTime, thisItem.ArrivalDelay, thisItem.AimedArrivalSeconds, timeZone, serviceDate);

    /// <summary>The expected departure, found as <see cref="GetFinalExpectedArrivalTime"/> finds the arrival.</summary>
    public static DateTimeOffset? GetFinalExpectedDepartureTime(this StopTimeUpdateInfo thisItem, TimeZoneInfo timeZone,
        DateTimeOffset? serviceDate = null) =>
        GetFinalExpectedTime(thisItem.ExpectedDepartureTime, thisItem.DepartureDelay, thisItem.AimedDepartureSeconds, timeZone, serviceDate);

    private static DateTimeOffset? GetFinalExpectedTime(long? expectedUnixSeconds, int? delaySeconds, int aimedSeconds,
        TimeZoneInfo timeZone, DateTimeOffset? serviceDate)
    {
        if (expectedUnixSeconds is > 0)
        {
            return TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeSeconds(expectedUnixSeconds.Value), timeZone);
        }

        if (delaySeconds is null)
        {
            return null;
        }

        var start = serviceDate ?? StartOfToday(timeZone);
        return start.AddSeconds(aimedSeconds + delaySeconds.Value);
    }

    private static DateTimeOffset StartOfToday(TimeZoneInfo timeZone)
    {
        var now = TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, timeZone);
        return new DateTimeOffset(now.Date, now.Offset);
    }
}
