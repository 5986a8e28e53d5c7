// Stand-in for the maker's library Prireto.Common.Core (not served by any registry): the time in a time zone, and minutes from now.
// A time zone is given as TimeZoneInfo or by its id (IANA or Windows).
namespace Prireto.Common.Core.Utils;

public static class DateTimeHelper
{
    /// <summary>Now, in <paramref name="timeZone"/>.</summary>
    public static DateTimeOffset GetCurrentDateTimeOffsetOnTimezone(TimeZoneInfo timeZone) =>
        TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, timeZone);

    /// <summary>Whole minutes from now until <paramref name="time"/> (negative when it has passed); null for no time.</summary>
    public static int? GetCurrentMinuteDifferenceOnTimezone(DateTimeOffset? time, TimeZoneInfo timeZone) =>
        time.HasValue ? (int)(time.Value - GetCurrentDateTimeOffsetOnTimezone(timeZone)).TotalMinutes : null;

    public static int? GetCurrentMinuteDifferenceOnTimezone(DateTimeOffset? time, string timeZone) =>
        GetCurrentMinuteDifferenceOnTimezone(time, FindTimeZone(timeZone));

    internal static TimeZoneInfo FindTimeZone(string timeZone) =>
        string.IsNullOrWhiteSpace(timeZone) ? TimeZoneInfo.Utc : TimeZoneInfo.FindSystemTimeZoneById(timeZone);
}
