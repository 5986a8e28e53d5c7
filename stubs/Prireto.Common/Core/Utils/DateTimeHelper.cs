// Stand-in for the maker's library Prireto.Common.Core (not served by any registry): the time in a time zone, and minutes from now.
// A time zone is given as TimeZoneInfo or by its id (IANA or Windows).
namespace Prireto.Common.Core.Utils;

public static class DateTimeHelper
{
    /// <summary>Now, in <paramref name="timeZone"/>.</summary>
    public static DateTimeOffset GetCurrentDateTimeOffsetOnTimezone(TimeZoneInfo timeZone) =>
        TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, timeZone);

    public static DateTimeOffset GetCurrentDateTimeOffsetOnTimezone(string timeZone) =>
        GetCurrentDateTimeOffsetOnTimezone(FindTimeZone(timeZone));

    /// <summary>Whole minutes from now until <paramref name="time"/> (negative when it has passed); null for no time.
    /// A DateTime that is not UTC is read as a time of <paramref name="timeZone"/>.</summary>
    public static int? GetCurrentMinuteDifferenceOnTimezone(DateTimeOffset? time, TimeZoneInfo timeZone) =>
        time.HasValue ? (int)(time.Value - GetCurrentDateTimeOffsetOnTimezone(timeZone)).TotalMinutes : null;

    public static int? GetCurrentMinuteDifferenceOnTimezone(DateTime? time, TimeZoneInfo timeZone) =>
        time.HasValue ? GetCurrentMinuteDifferenceOnTimezone(ToInstant(time.Value, timeZone), timeZone) : null;

    public static int? GetCurrentMinuteDifferenceOnTimezone(DateTimeOffset? time, string timeZone) =>
        GetCurrentMinuteDifferenceOnTimezone(time, FindTimeZone(timeZone));

    public static int? GetCurrentMinuteDifferenceOnTimezone(DateTime? time, string timeZone) =>
        GetCurrentMinuteDifferenceOnTimezone(time, FindTimeZone(timeZone));

    private static DateTimeOffset ToInstant(DateTime time, TimeZoneInfo timeZone)
    {
        if (time.Kind == DateTimeKind.Utc)
        {
            return new DateTimeOffset(time);
        }

        var local = DateTime.SpecifyKind(time, DateTimeKind.Unspecified);
        return new DateTimeOffset(local, timeZone.GetUtcOffset(local));
    }

    internal static TimeZoneInfo FindTimeZone(string timeZone) =>
        string.IsNullOrWhiteSpace(timeZone) ? TimeZoneInfo.Utc : TimeZoneInfo.FindSystemTimeZoneById(timeZone);
}
