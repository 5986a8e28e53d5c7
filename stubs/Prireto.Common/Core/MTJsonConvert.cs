// Stand-in for the maker's library Prireto.Common.Core (not served by any registry): JSON through Newtonsoft.Json.
using Newtonsoft.Json;

namespace Prireto.Common.Core.Utils;

public static class MTJsonConvert
{
    public static T? DeserializeObject<T>(string json) => JsonConvert.DeserializeObject<T>(json);

    public static string SerializeJsonObject(object? value) => JsonConvert.SerializeObject(value);
}
