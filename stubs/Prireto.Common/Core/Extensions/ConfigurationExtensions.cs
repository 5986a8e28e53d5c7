// Stand-in for the maker's library Prireto.Common.Core (not served by any registry): typed reads of settings sections.
using System.Globalization;
using Microsoft.Extensions.Configuration;

namespace Prireto.Common.Core.Extensions;

public static class ConfigurationExtensions
{
    public static string GetString(this IConfiguration section, string key) => section[key] ?? string.Empty;

    public static int GetInteger(this IConfiguration section, string key, int defaultValue = 0) =>
        int.TryParse(section[key], NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : defaultValue;

    public static bool GetBoolean(this IConfiguration section, string key, bool defaultValue = false) =>
        bool.TryParse(section[key], out var value) ? value : defaultValue;

    public static IDictionary<string, string> GetDictionary(this IConfiguration section) =>
        section.GetChildren().ToDictionary(child => child.Key, child => child.Value ?? string.Empty);

    public static IDictionary<string, bool> ToBoolean(this IDictionary<string, string> dictionary) =>
        dictionary.ToDictionary(pair => pair.Key, pair => bool.TryParse(pair.Value, out var value) && value);
}
