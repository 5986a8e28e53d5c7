// Stand-in for the maker's library Prireto.Common.Core (not served by any registry): enum helpers.
using System.ComponentModel;

namespace Prireto.Common.Core.Extensions;

public static class EnumExtensions
{
    /// <summary>The text of the member's [Description] attribute; the member's name when it has none.</summary>
    public static string ToDescriptionString(this Enum value)
    {
        var name = value.ToString();
        var field = value.GetType().GetField(name);
        var description = field is null
            ? null
            : (DescriptionAttribute?)Attribute.GetCustomAttribute(field, typeof(DescriptionAttribute));
        return description?.Description ?? name;
    }
}
