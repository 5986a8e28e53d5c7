// Stand-in for the maker's library Prireto.Integration.OpenWisp (not served by any registry): the refresh loop of OpenWisp's
// devices (here a JSON list of OpenWispDevice on the file server on 127.0.0.1 over stubs/www/openwisp).
using System.Net.Http.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Prireto.Integration.OpenWisp.Services.API.Services;
using Prireto.Integration.OpenWisp.Services.Domain;
using Prireto.Integration.OpenWisp.Services.Interfaces;
using Prireto.Integration.OpenWisp.Services.Utils;

namespace Prireto.Integration.OpenWisp.Services;

/// <summary>
/// While the OpenWisp switch is on, loads the devices from <c>OpenWispServiceSettings:DevicesUrl</c> every
/// <c>RefreshIntervalSeconds</c>, makes them the snapshot of <see cref="OpenWispApiServices"/> and hands them to every
/// <see cref="IOpenWispDeviceRefreshedHandler"/>. A failed load keeps the last snapshot, which goes stale.
/// </summary>
public class OpenWispRefreshBackgroundService : BackgroundService
{
    private readonly OpenWispApiServices _apiServices;
    private readonly IOpenWispServicesSettingsProvider _settingsProvider;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<OpenWispRefreshBackgroundService> _logger;

    public OpenWispRefreshBackgroundService(OpenWispApiServices apiServices, IOpenWispServicesSettingsProvider settingsProvider,
        IHttpClientFactory httpClientFactory, IServiceScopeFactory scopeFactory, ILoggerFactory loggerFactory)
    {
        _apiServices = apiServices;
        _settingsProvider = settingsProvider;
        _httpClientFactory = httpClientFactory;
        _scopeFactory = scopeFactory;
        _logger = loggerFactory.CreateLogger<OpenWispRefreshBackgroundService>();
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (!OpenWispSwitch.IsBackgroundServiceEnabled())
        {
            return;
        }

        var settings = _settingsProvider.Get();
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(settings.RefreshIntervalSeconds));
        do
        {
            try
            {
                using var client = _httpClientFactory.CreateClient();
                var devices = await client.GetFromJsonAsync<List<OpenWispDevice>>(settings.DevicesUrl, stoppingToken) ?? [];
                _apiServices.Replace(devices);

                using var scope = _scopeFactory.CreateScope();
                foreach (var handler in scope.ServiceProvider.GetServices<IOpenWispDeviceRefreshedHandler>())
                {
                    await handler.HandleAsync(devices, stoppingToken);
                }
            }
            catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
            {
                _logger.LogWarning("OpenWispRefreshBackgroundService - refresh from [{url}] failed [{errorMessage}]", settings.DevicesUrl, ex.Message);
            }
        }
        while (await timer.WaitForNextTickAsync(stoppingToken));
    }
}
