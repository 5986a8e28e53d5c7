using System.Text.Json;
using Prireto.Common.Core;

namespace Prireto.Evnolia.Services.API.Services.Extensions;

public static class HttpClientExtensions
{
    /// <summary>GETs <paramref name="requestUri"/> and parses the JSON body as <typeparamref name="T"/>;
    /// an error response when the request fails, the status is not a success or the body does not parse.</summary>
    public static async Task<Response<T>> GetAndParseAsync<T>(this HttpClient httpClient, string requestUri,
        CancellationToken cancellationToken = default)
    {
        try
        {
            using var response = await httpClient.GetAsync(requestUri, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                return Response<T>.Error(
                    $"GET [{requestUri}] failed with status [{(int)response.StatusCode} {response.ReasonPhrase}]",
                    nameof(GetAndParseAsync));
            }

            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
            var value = await JsonSerializer.DeserializeAsync<T>(stream, JsonSerializerOptions.Web, cancellationToken);
            if (value is null)
            {
                return Response<T>.Error($"GET [{requestUri}] returned no data", nameof(GetAndParseAsync));
            }

            return Response<T>.Success(value, "", nameof(GetAndParseAsync));
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or InvalidOperationException
                                       or NotSupportedException
                                   || (ex is TaskCanceledException && !cancellationToken.IsCancellationRequested))
        {
            return Response<T>.Error($"GET [{requestUri}] failed: {ex.Message}", nameof(GetAndParseAsync));
        }
    }
}
