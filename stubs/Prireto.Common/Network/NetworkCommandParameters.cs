// Stand-in for the maker's library Prireto.Common.Network (not served by any registry): the parameters of a network
// command read by key (the last value of a key wins; keys compare without case).
namespace Prireto.Common.Network;

public class NetworkCommandParameters
{
    private readonly Dictionary<string, string> _values = new(StringComparer.OrdinalIgnoreCase);

    public NetworkCommandParameters(IEnumerable<KeyValuePair<string, string>>? parameters)
    {
        foreach (var (key, value) in parameters ?? [])
        {
            _values[key] = value ?? string.Empty;
        }
    }

    public string GetString(string key, string defaultValue = "") =>
        _values.TryGetValue(key, out var value) ? value : defaultValue;

    public int GetInt(string key, int defaultValue = 0) =>
        int.TryParse(GetString(key), out var value) ? value : defaultValue;

    public bool GetBool(string key, bool defaultValue = false) =>
        bool.TryParse(GetString(key), out var value) ? value : defaultValue;

    /// <summary>The comma separated list under <paramref name="key"/>, without empty entries.</summary>
    public IList<string> GetList(string key) =>
        GetString(key).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    public bool TryGetEnum<TEnum>(string key, out TEnum value) where TEnum : struct, Enum
    {
        value = default;
        return _values.TryGetValue(key, out var text) && Enum.TryParse(text, true, out value) && Enum.IsDefined(value);
    }
}
