using System.Collections.Concurrent;
using System.Reflection;

namespace Prireto.Evnolia.DataAccess.Domain.Asset;

/// <summary>Marks the date and time values of a record as UTC, as PostgreSQL's timestamptz wants them.</summary>
public static class DateTimeKindExtensions
{
    private static readonly ConcurrentDictionary<Type, PropertyInfo[]> DateTimePropertiesByType = new();

    /// <summary>
    /// Sets the kind of every public <see cref="DateTime"/> and <see cref="Nullable{DateTime}"/> property of
    /// <paramref name="thisItem"/> to UTC. With <paramref name="convertToUniversalTime"/> a local or unspecified value
    /// is converted to UTC first; without it the value is kept and only marked as UTC.
    /// </summary>
    public static T SetKindUtc<T>(this T thisItem, bool convertToUniversalTime) where T : class
    {
        foreach (var property in GetDateTimeProperties(thisItem.GetType()))
        {
            var value = (DateTime?)property.GetValue(thisItem);
            if (value is null)
            {
                continue;
            }

            property.SetValue(thisItem, ToUtc(value.Value, convertToUniversalTime));
        }

        return thisItem;
    }

    private static DateTime ToUtc(DateTime value, bool convertToUniversalTime)
    {
        if (value.Kind == DateTimeKind.Utc)
        {
            return value;
        }

        return convertToUniversalTime
            ? value.ToUniversalTime()
            : DateTime.SpecifyKind(value, DateTimeKind.Utc);
    }

    private static PropertyInfo[] GetDateTimeProperties(Type type) =>
        DateTimePropertiesByType.GetOrAdd(type, t => t
            .GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0 &&
                        (p.PropertyType == typeof(DateTime) || p.PropertyType == typeof(DateTime?)))
            .ToArray());
}
