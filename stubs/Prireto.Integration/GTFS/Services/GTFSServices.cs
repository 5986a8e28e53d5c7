// Stand-in for the maker's library Prireto.Integration.GTFS (not served by any registry): downloads the operator's feeds over HTTP.
using Prireto.Integration.GTFS.Interfaces;
using TransitRealtime;

namespace Prireto.Integration.GTFS.Services;

public class GTFSServices : IGTFSServices
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IGTFSServicesSettingsProvider _settingsProvider;

    public GTFSServices(IHttpClientFactory httpClientFactory, IGTFSServicesSettingsProvider settingsProvider)
    {
        _httpClientFactory = httpClientFactory;
        _settingsProvider = settingsProvider;
    }

    public async Task<byte[]> DownloadAsync(string url, CancellationToken cancellationToken = default)
    {
        using var client = _httpClientFactory.CreateClient();
        return await client.GetByteArrayAsync(url, cancellationToken);
    }

    public async Task<FeedMessage> LoadRealtimeFeedAsync(CancellationToken cancellationToken) =>
        FeedMessage.Parser.ParseFrom(await DownloadAsync(_settingsProvider.Get().RealtimeFeedUrl, cancellationToken));

    public async Task<FeedMessage> LoadAlertFeedAsync(CancellationToken cancellationToken) =>
        FeedMessage.Parser.ParseFrom(await DownloadAsync(_settingsProvider.Get().AlertFeedUrl, cancellationToken));
}
