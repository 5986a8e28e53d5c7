// Stand-in for the maker's library Prireto.Common.Core (not served by any registry): string conversions and small string helpers.
using System.Globalization;
using System.Net;

namespace Prireto.Common.Core.Extensions;

public static class StringExtensions
{
    public static int ToInteger(this string? value, int defaultValue = 0) =>
        int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var result) ? result : defaultValue;

    public static int? ToNullableInteger(this string? value) =>
        int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var result) ? result : null;

    /// <summary>The value parsed with <paramref name="format"/> (invariant culture); DateTime.MinValue when it does not parse.</summary>
    public static DateTime ConvertToDateTime(this string? value, string format) =>
        DateTime.TryParseExact(value, format, CultureInfo.InvariantCulture, DateTimeStyles.None, out var result)
            ? result
            : DateTime.MinValue;

    /// <summary>The value parsed as a date and time (invariant culture, then the current one); null when it is empty or does not parse.</summary>
    public static DateTime? ConvertToNullableDateTime(this string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        if (DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var result) ||
            DateTime.TryParse(value, CultureInfo.CurrentCulture, DateTimeStyles.None, out result))
        {
            return result;
        }

        return null;
    }

    /// <summary>Null when <paramref name="isNull"/> holds, else the value.</summary>
    public static string? ValueOrNull(this string? value, bool isNull) => isNull ? null : value;

    public static string OrEmpty(this string? value) => value ?? string.Empty;

    public static string EnsureTrailingDelimiter(this string path) => Utils.FileHelper.EnsureTrailingDelimiter(path);

    /// <summary>The value parsed as a whole number (invariant culture); <paramref name="defaultValue"/> when it does not parse.</summary>
    public static long ToLong(this string? value, long defaultValue = 0) =>
        long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var result) ? result : defaultValue;

    public static string[] SplitByDelimiter(this string value, string delimiter) =>
        string.IsNullOrEmpty(value) ? [] : value.Split(delimiter);

    /// <summary>The parts of the value between <paramref name="delimiter"/>s, trimmed, without empty ones.</summary>
    public static IList<string> SplitAndTrimByDelimiter(this string? value, string delimiter) =>
        string.IsNullOrEmpty(value)
            ? []
            : value.Split(delimiter, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

    /// <summary>The lines of the value (split on "\r\n", "\n" or "\r"), without empty ones.</summary>
    public static IList<string> SplitOnCarriageReturn(this string? value) =>
        string.IsNullOrEmpty(value)
            ? []
            : value.Split(["\r\n", "\n", "\r"], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

    /// <summary>The part of the value before the first <paramref name="separator"/>; the whole value when it has none.</summary>
    public static string StringBefore(this string? value, string separator)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        var index = value.IndexOf(separator, StringComparison.Ordinal);
        return index < 0 ? value : value[..index];
    }

    /// <summary>The part of the value after the first <paramref name="separator"/>; empty when it has none.</summary>
    public static string StringAfter(this string? value, string separator)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        var index = value.IndexOf(separator, StringComparison.Ordinal);
        return index < 0 ? string.Empty : value[(index + separator.Length)..];
    }

    /// <summary>Whether the value is an IPv4 address in dotted form (four numbers 0-255) or an IPv6 address.</summary>
    public static bool IsValidIpAddress(this string? value)
    {
        if (string.IsNullOrWhiteSpace(value) || !IPAddress.TryParse(value, out var address))
        {
            return false;
        }

        return address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 || value.Split('.').Length == 4;
    }
}
