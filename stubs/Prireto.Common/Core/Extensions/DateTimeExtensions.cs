// Stand-in for the maker's library Prireto.Common.Core (not served by any registry): date and time conversions.
using System.Globalization;
using Prireto.Common.Core.Utils;

namespace Prireto.Common.Core.Extensions;

public static class DateTimeExtensions
{
    private const string SimpleIsoFormat = "yyyy-MM-dd'T'HH:mm:ss";

    /// <summary>The value as UTC. A value that is not UTC is read as a time of <paramref name="timeZone"/> (IANA or Windows id);
    /// a time skipped or repeated by a clock change is read with the zone's standard offset.</summary>
    public static DateTime ToUtc(this DateTime value, string timeZone)
    {
        if (value.Kind == DateTimeKind.Utc)
        {
            return value;
        }

        var local = DateTime.SpecifyKind(value, DateTimeKind.Unspecified);
        var ticks = local.Ticks - DateTimeHelper.FindTimeZone(timeZone).GetUtcOffset(local).Ticks;
        return new DateTime(Math.Clamp(ticks, DateTime.MinValue.Ticks, DateTime.MaxValue.Ticks), DateTimeKind.Utc);
    }

    /// <summary>Whether <paramref name="start"/> &lt;= value &lt;= <paramref name="end"/>.</summary>
    public static bool Between(this DateTime value, DateTime start, DateTime end) => value >= start && value <= end;

    /// <summary>The value as "yyyy-MM-ddTHH:mm:ss" (no fraction, no offset).</summary>
    public static string ToSimpleIsoString(this DateTime value) =>
        value.ToString(SimpleIsoFormat, CultureInfo.InvariantCulture);

    /// <summary>The value as "yyyy-MM-ddTHH:mm:ss" (no fraction, no offset); empty for no value.</summary>
    public static string ToSimpleIsoString(this DateTime? value) =>
        value.HasValue ? value.Value.ToSimpleIsoString() : string.Empty;
}
