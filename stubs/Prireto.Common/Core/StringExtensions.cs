// Stand-in for the maker's library Prireto.Common.Core (not served by any registry): string conversions.
using System.Globalization;

namespace Prireto.Common.Core.Extensions;

public static class StringExtensions
{
    public static int ToInteger(this string? value, int defaultValue = 0) =>
        int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var result) ? result : defaultValue;
}
