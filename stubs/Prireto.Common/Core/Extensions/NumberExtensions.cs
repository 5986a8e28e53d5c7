// Stand-in for the maker's library Prireto.Common.Core (not served by any registry): number and time span helpers.
namespace Prireto.Common.Core.Extensions;

public static class IntegerExtensions
{
    /// <summary>Whether <paramref name="minimum"/> &lt;= value &lt;= <paramref name="maximum"/>.</summary>
    public static bool IsBetween(this int value, int minimum, int maximum) => value >= minimum && value <= maximum;
}

public static class DoubleExtensions
{
    /// <summary>A random number in [<paramref name="minimum"/>, <paramref name="maximum"/>).</summary>
    public static double GetRandomNumber(double minimum, double maximum) =>
        minimum + Random.Shared.NextDouble() * (maximum - minimum);
}

public static class TimeSpanExtensions
{
    /// <summary>The span as "1d 2h 3m 4s", leaving out the leading zero parts ("0s" for zero).</summary>
    public static string ToReadableString(this TimeSpan span)
    {
        var parts = new List<string>();
        if (span.Days > 0) parts.Add($"{span.Days}d");
        if (span.Hours > 0 || parts.Count > 0) parts.Add($"{span.Hours}h");
        if (span.Minutes > 0 || parts.Count > 0) parts.Add($"{span.Minutes}m");
        parts.Add($"{span.Seconds}s");
        return string.Join(" ", parts);
    }
}
