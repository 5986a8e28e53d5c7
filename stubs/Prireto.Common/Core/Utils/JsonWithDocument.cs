// Stand-in for the maker's library Prireto.Common.Core (not served by any registry):
// a raw JSON text together with its parsed document (null when the text is not valid JSON).
using System.Text.Json;

namespace Prireto.Common.Core.Utils;

public sealed class JsonWithDocument : IDisposable
{
    public JsonWithDocument(string json)
    {
        Json = json;
        try
        {
            Document = JsonDocument.Parse(json);
        }
        catch (JsonException)
        {
            Document = null;
        }
    }

    public string Json { get; }
    public JsonDocument? Document { get; }

    public void Dispose() => Document?.Dispose();
}
