// Stand-in for the maker's library Prireto.Common.Core (not served by any registry): numbers to enum values.
namespace Prireto.Common.Core.Utils;

public static class TypeConverter
{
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
