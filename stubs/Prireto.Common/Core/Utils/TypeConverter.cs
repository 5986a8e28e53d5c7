// Stand-in for the maker's library Prireto.Common.Core (not served by any registry): text to enum values.
namespace Prireto.Common.Core.Utils;

public static class TypeConverter
{
    /// <summary>The member of <typeparamref name="TEnum"/> named (without case) or numbered by <paramref name="value"/>;
    /// the default member when it names none.</summary>
    public static TEnum StringToEnum<TEnum>(string? value) where TEnum : struct, Enum =>
        Enum.TryParse<TEnum>(value?.Trim(), ignoreCase: true, out var result) ? result : default;
}
