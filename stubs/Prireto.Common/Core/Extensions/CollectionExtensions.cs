// Stand-in for the maker's library Prireto.Common.Core (not served by any registry): collection helpers.
using System.Globalization;

namespace Prireto.Common.Core.Extensions;

public static class CollectionExtensions
{
    /// <summary>Adds every item of <paramref name="items"/> (nothing when it is null).</summary>
    public static void AddItems<T>(this ICollection<T> collection, IEnumerable<T>? items)
    {
        if (items is null)
        {
            return;
        }

        foreach (var item in items)
        {
            collection.Add(item);
        }
    }

    /// <summary>The items joined with commas ("a,b,c"); empty for none.</summary>
    public static string ToCsvString(this IEnumerable<string>? items) =>
        items is null ? string.Empty : string.Join(",", items);

    /// <summary>Orders by a text key, numeric keys first in numeric order, then the others in ordinal order.</summary>
    public static IOrderedEnumerable<T> OrderByNumberFirst<T>(this IEnumerable<T> items, Func<T, string?> keySelector) =>
        items.OrderBy(x => IsNumber(keySelector(x), out _) ? 0 : 1)
            .ThenBy(x => IsNumber(keySelector(x), out var number) ? number : 0)
            .ThenBy(x => keySelector(x), StringComparer.Ordinal);

    private static bool IsNumber(string? value, out decimal number) =>
        decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out number);
}
