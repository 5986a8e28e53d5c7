// Stand-in for the maker's library Prireto.Common.Core (not served by any registry): reading JSON over HTTP.
using System.Net.Http.Json;
using System.Text.Json;

namespace Prireto.Common.Core.Extensions;

public static class HttpClientExtensions
{
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);

    /// <summary>GETs <paramref name="url"/> and reads the body as JSON into <typeparamref name="T"/> (property names without case).
    /// An error when the request fails, the status is not a success or the body is not JSON of that shape.</summary>
    public static async Task<Response<T>> GetAndParseAsync<T>(this HttpClient client, string url)
    {
        try
        {
            using var response = await client.GetAsync(url);
            if (!response.IsSuccessStatusCode)
            {
                return Response<T>.Error($"GET {url} answered {(int)response.StatusCode} {response.ReasonPhrase}", nameof(GetAndParseAsync));
            }

            var value = await response.Content.ReadFromJsonAsync<T>(Options);
            return Response<T>.Success(value!, string.Empty, nameof(GetAndParseAsync));
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or NotSupportedException or InvalidOperationException)
        {
            return Response<T>.Error($"GET {url} failed: {ex.Message}", nameof(GetAndParseAsync));
        }
    }
}
