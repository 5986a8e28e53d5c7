// Stand-in for the maker's library Prireto.Common.Core (not served by any registry): text and numbers to enum values.
namespace Prireto.Common.Core.Utils;

public static class TypeConverter
{
    /// <summary>The member of <typeparamref name="TEnum"/> named (without case) or numbered by <paramref name="value"/>;
    /// the default member when it names none.</summary>
    public static TEnum StringToEnum<TEnum>(string? value) where TEnum : struct, Enum =>
        Enum.TryParse<TEnum>(value?.Trim(), ignoreCase: true, out var result) ? result : default;

    /// <summary>The member of <typeparamref name="TEnum"/> numbered <paramref name="value"/>;
    /// <paramref name="defaultValue"/> when there is no value or no member has that number.</summary>
    public static TEnum GetEnumFromInteger<TEnum>(int? value, TEnum defaultValue) where TEnum : struct, Enum
    {
        if (!value.HasValue)
        {
            return defaultValue;
        }

        var member = (TEnum)Enum.ToObject(typeof(TEnum), value.Value);
        return Enum.IsDefined(member) ? member : defaultValue;
    }
}
