// Stand-in for the maker's library Prireto.Common.Core (not served by any registry): the time in a time zone, and minutes from now.
namespace Prireto.Common.Core.Utils;

public static class DateTimeHelper
{
    /// <summary>Now, in the time zone <paramref name="timeZone"/> (an IANA or Windows id).</summary>
    public static DateTimeOffset GetCurrentDateTimeOffsetOnTimezone(string timeZone) =>
        TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, FindTimeZone(timeZone));

    /// <summary>Whole minutes from now until <paramref name="time"/> (negative when it has passed).</summary>
    public static int GetCurrentMinuteDifferenceOnTimezone(DateTimeOffset time, string timeZone) =>
        (int)(time - GetCurrentDateTimeOffsetOnTimezone(timeZone)).TotalMinutes;

    /// <summary>Whole minutes from now until <paramref name="time"/>; a time that is not UTC is read as a time of <paramref name="timeZone"/>.</summary>
    public static int GetCurrentMinuteDifferenceOnTimezone(DateTime time, string timeZone)
    {
        var zone = FindTimeZone(timeZone);
        var instant = time.Kind == DateTimeKind.Utc
            ? new DateTimeOffset(time)
            : new DateTimeOffset(DateTime.SpecifyKind(time, DateTimeKind.Unspecified), zone.GetUtcOffset(DateTime.SpecifyKind(time, DateTimeKind.Unspecified)));
        return GetCurrentMinuteDifferenceOnTimezone(instant, timeZone);
    }

    public static int? GetCurrentMinuteDifferenceOnTimezone(DateTimeOffset? time, string timeZone) =>
        time.HasValue ? GetCurrentMinuteDifferenceOnTimezone(time.Value, timeZone) : null;

    public static int? GetCurrentMinuteDifferenceOnTimezone(DateTime? time, string timeZone) =>
        time.HasValue ? GetCurrentMinuteDifferenceOnTimezone(time.Value, timeZone) : null;

    private static TimeZoneInfo FindTimeZone(string timeZone) =>
        string.IsNullOrWhiteSpace(timeZone) ? TimeZoneInfo.Utc : TimeZoneInfo.FindSystemTimeZoneById(timeZone);
}
