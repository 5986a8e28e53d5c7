// Stand-in for the maker's library Prireto.Common.Core (not served by any registry): JSON through Newtonsoft.Json.
using Newtonsoft.Json;

namespace Prireto.Common.Core.Utils;

public static class MTJsonConvert
{
    /// <summary>The object the JSON text holds; <paramref name="localizationIdentifier"/> names the caller in the error
    /// raised for text that is not valid JSON for <typeparamref name="T"/>.</summary>
    public static T? DeserializeObject<T>(string json, string localizationIdentifier = "")
    {
        try
        {
            return JsonConvert.DeserializeObject<T>(json);
        }
        catch (JsonException ex) when (!string.IsNullOrEmpty(localizationIdentifier))
        {
            throw new JsonSerializationException($"[{localizationIdentifier}] cannot read {typeof(T).Name}: {ex.Message}", ex);
        }
    }

    public static string SerializeJsonObject(object? value) => JsonConvert.SerializeObject(value);

    public static string SerializeJsonObject(object? value, bool indented, string dateFormatString)
    {
        var settings = new JsonSerializerSettings { Formatting = indented ? Formatting.Indented : Formatting.None };
        if (!string.IsNullOrEmpty(dateFormatString))
        {
            settings.DateFormatString = dateFormatString;
        }

        return JsonConvert.SerializeObject(value, settings);
    }
}
