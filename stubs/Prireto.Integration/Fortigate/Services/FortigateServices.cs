// Stand-in for the maker's library Prireto.Integration.Fortigate (not served by any registry): reads the SSL-VPN
// tunnels and users from the FortiGate's REST API (here the file server on 127.0.0.1 over stubs/www/fortigate).
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Prireto.Common.Core;
using Prireto.Integration.Fortigate.Domain;
using Prireto.Integration.Fortigate.Interfaces;

namespace Prireto.Integration.Fortigate.Services;

public class FortigateServices : IFortigateServices
{
    public const string ConnectionsPath = "api/v2/monitor/vpn/ssl";
    public const string UsersPath = "api/v2/cmdb/user/local";

    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    private readonly IFortigateServicesSettingsProvider _settingsProvider;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<FortigateServices> _logger;

    public FortigateServices(IFortigateServicesSettingsProvider settingsProvider, IHttpClientFactory httpClientFactory,
        ILoggerFactory loggerFactory)
    {
        _settingsProvider = settingsProvider;
        _httpClientFactory = httpClientFactory;
        _logger = loggerFactory.CreateLogger<FortigateServices>();
    }

    public Response<IList<VPNConnection>> LoadConnectionInfo() => LoadConnectionInfoAsync().GetAwaiter().GetResult();

    public Task<Response<IList<VPNConnection>>> LoadConnectionInfoAsync(CancellationToken cancellationToken = default) =>
        LoadAsync<VPNConnection>(ConnectionsPath, nameof(LoadConnectionInfoAsync), cancellationToken);

    public Response<IList<VPNUser>> LoadUserInfo() =>
        LoadAsync<VPNUser>(UsersPath, nameof(LoadUserInfo), CancellationToken.None).GetAwaiter().GetResult();

    /// <summary>The API answers <c>{ "results": [ ... ] }</c>.</summary>
    private async Task<Response<IList<T>>> LoadAsync<T>(string path, string method, CancellationToken cancellationToken)
    {
        try
        {
            var url = $"{_settingsProvider.Get().BaseUrl.TrimEnd('/')}/{path}";
            using var client = _httpClientFactory.CreateClient();
            var answer = await client.GetFromJsonAsync<FortigateResults<T>>(url, JsonOptions, cancellationToken);
            return Response<IList<T>>.Success(answer?.Results ?? [], method: method);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error on {Method} with exception: [{ExceptionMessage}]", method, ex.Message);
            return Response<IList<T>>.Error(ex.Message, method);
        }
    }

    private class FortigateResults<T>
    {
        public List<T> Results { get; set; } = [];
    }
}
