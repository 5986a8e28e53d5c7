using System.IO.Compression;
using System.Text.Json;
using Prireto.Evnolia.Services.API.Interfaces;

namespace Prireto.Evnolia.Services.API.Services;

/// <summary>
/// Holds the same payload twice, as raw UTF-8 JSON and its gzip form, both built once per cache
/// miss.
/// </summary>
public sealed class ResponseCacheEntry
{
    public byte[] Json { get; init; }
    public byte[] Gzip { get; init; }
}


/// <summary>
/// In-memory cache for pre-serialized HTTP response bytes with TTL-based expiration.
/// </summary>
public sealed class ResponseCache
{
    private readonly DataCache _dataCache;
    private readonly JsonSerializerOptions _jsonOptions;

    public ResponseCache(DataCache dataCache, JsonSerializerOptions jsonOptions)
    {
        _dataCache = dataCache;
        _jsonOptions = jsonOptions;
    }

    /// <summary>
    /// Gets or creates a cached response entry. The factory is called only on cache miss.
    /// Serializes and gzip-compresses the result for efficient HTTP serving.
    /// </summary>
    public async Task<ResponseCacheEntry> GetOrCreateAsync(string key, TimeSpan ttl, Func<Task<object>> factory)
    {
        return await _dataCache.GetOrCreateAsync(key, ttl, async () =>
        {
            var result = await factory();

            // Serialized once here, so cache hits reuse the bytes and never touch the factory
            // result again.
            var json = JsonSerializer.SerializeToUtf8Bytes(result, _jsonOptions);

            // Gzip compress
            using var ms = new MemoryStream();
            // Fastest favors speed over compressed size, since this runs on the miss path.
            await using (var gz = new GZipStream(ms, CompressionLevel.Fastest, leaveOpen: true))
            {
                await gz.WriteAsync(json, 0, json.Length);
            }
            // Disposing the GZipStream flushes the compression block + writes the gzip trailer.
            // leaveOpen: true prevents it from closing the MemoryStream.
            var gzipped = ms.ToArray();

            return new ResponseCacheEntry { Json = json, Gzip = gzipped };
        });
    }
}
