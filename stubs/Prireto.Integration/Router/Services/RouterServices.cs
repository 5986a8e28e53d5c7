// Stand-in for the maker's library Prireto.Integration.Router (not served by any registry): the online status of the
// buses' R1 routers as their manager reports it (here the file server on 127.0.0.1 over stubs/www/router).
using System.Net.Http.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Prireto.Common.Core;
using Prireto.Integration.Router.Domain;
using Prireto.Integration.Router.Interfaces;

namespace Prireto.Integration.Router.Services;

/// <summary>Reads the JSON list of <see cref="RouterOnlineStatus"/> at <c>RouterServicesSettings:R1OnlineStatusUrl</c>.</summary>
public class RouterServices : IRouterServices
{
    public const string R1OnlineStatusUrlKey = "RouterServicesSettings:R1OnlineStatusUrl";

    private readonly IConfiguration _configuration;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<RouterServices> _logger;

    public RouterServices(IConfiguration configuration, IHttpClientFactory httpClientFactory, ILoggerFactory loggerFactory)
    {
        _configuration = configuration;
        _httpClientFactory = httpClientFactory;
        _logger = loggerFactory.CreateLogger<RouterServices>();
    }

    public async Task<Response<IEnumerable<RouterOnlineStatus>>> GetR1OnlineStatusAsync()
    {
        try
        {
            using var client = _httpClientFactory.CreateClient();
            var statuses = await client.GetFromJsonAsync<List<RouterOnlineStatus>>(_configuration[R1OnlineStatusUrlKey]);
            return Response<IEnumerable<RouterOnlineStatus>>.Success(statuses ?? [], method: nameof(GetR1OnlineStatusAsync));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error on GetR1OnlineStatusAsync with exception: [{ExceptionMessage}]", ex.Message);
            return Response<IEnumerable<RouterOnlineStatus>>.Error(ex.Message, nameof(GetR1OnlineStatusAsync));
        }
    }
}
