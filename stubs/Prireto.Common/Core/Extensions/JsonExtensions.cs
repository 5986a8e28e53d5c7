// Stand-in for the maker's library Prireto.Common.Core (not served by any registry): reads of JSON values by key or dotted path.
using System.Text.Json;
using Newtonsoft.Json.Linq;

namespace Prireto.Common.Core.Extensions;

public static class JsonExtensions
{
    /// <summary>The text of the value at <paramref name="path"/> (property names joined by dots, e.g. "system_status.slot-detect";
    /// a name that holds a dot itself is matched whole first); "" when there is none.</summary>
    public static string GetString(this JsonElement element, string path) =>
        TryGetByPath(element, path, out var value) ? ToText(value) : string.Empty;

    /// <summary>The value at <paramref name="path"/> as a whole number in text ("" when there is none).</summary>
    public static string GetIntegerString(this JsonElement element, string path)
    {
        if (!TryGetByPath(element, path, out var value))
        {
            return string.Empty;
        }

        if (value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out var number))
        {
            return ((long)Math.Round(number)).ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        return ToText(value);
    }

    /// <summary>The text of the property named <paramref name="key"/> (without case); "" when there is none.</summary>
    public static string GetValueByKey(this JObject source, string key)
    {
        var token = source.GetValue(key, StringComparison.OrdinalIgnoreCase);
        return token is null || token.Type == JTokenType.Null ? string.Empty : token.ToString().Trim();
    }

    private static bool TryGetByPath(JsonElement element, string path, out JsonElement value)
    {
        value = element;
        if (element.ValueKind != JsonValueKind.Object || string.IsNullOrEmpty(path))
        {
            return false;
        }

        if (element.TryGetProperty(path, out value))
        {
            return true;
        }

        var dot = path.IndexOf('.');
        while (dot > 0)
        {
            if (element.TryGetProperty(path[..dot], out var child) && TryGetByPath(child, path[(dot + 1)..], out value))
            {
                return true;
            }

            dot = path.IndexOf('.', dot + 1);
        }

        value = default;
        return false;
    }

    private static string ToText(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.String => value.GetString() ?? string.Empty,
        JsonValueKind.Null or JsonValueKind.Undefined => string.Empty,
        _ => value.GetRawText()
    };
}
