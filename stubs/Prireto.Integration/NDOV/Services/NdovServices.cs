// Stand-in for the maker's library Prireto.Integration.NDOV (not served by any registry): downloads the NDOV timetable and KV6 feeds
// (here from the file server on 127.0.0.1 over stubs/www/ndov).
using Prireto.Integration.NDOV.Interfaces;

namespace Prireto.Integration.NDOV.Services;

public class NdovServices : INdovServices
{
    private readonly INdovServicesSettingsProvider _settingsProvider;
    private readonly IHttpClientFactory _httpClientFactory;

    public NdovServices(INdovServicesSettingsProvider settingsProvider, IHttpClientFactory httpClientFactory)
    {
        _settingsProvider = settingsProvider;
        _httpClientFactory = httpClientFactory;
    }

    public async Task<byte[]> DownloadTimetableAsync()
    {
        using var client = _httpClientFactory.CreateClient();
        return await client.GetByteArrayAsync(_settingsProvider.Get().TimetableUrl);
    }

    public async Task<string> DownloadVehicleMessagesAsync()
    {
        using var client = _httpClientFactory.CreateClient();
        return await client.GetStringAsync(_settingsProvider.Get().Kv6FeedUrl);
    }
}
