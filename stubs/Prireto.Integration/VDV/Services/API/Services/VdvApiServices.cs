// Stand-in for the maker's library Prireto.Integration.VDV (not served by any registry): the stops of the operator's VDV service.
using System.Net.Http.Json;
using Microsoft.Extensions.Configuration;
using Prireto.Integration.VDV.Services.API.Domain;
using Prireto.Integration.VDV.Services.API.Interfaces;

namespace Prireto.Integration.VDV.Services.API.Services;

/// <summary>Reads the stops as a JSON list from the VDV service (<c>VdvServicesSettings:StopsUrl</c>).</summary>
public class VdvApiServices : IVdvApiServices
{
    public const string StopsUrlKey = "VdvServicesSettings:StopsUrl";

    private readonly IConfiguration _configuration;
    private readonly IHttpClientFactory _httpClientFactory;

    public VdvApiServices(IConfiguration configuration, IHttpClientFactory httpClientFactory)
    {
        _configuration = configuration;
        _httpClientFactory = httpClientFactory;
    }

    public async Task<IList<VdvStop>> LoadStopsAsync(CancellationToken cancellationToken = default)
    {
        using var client = _httpClientFactory.CreateClient();
        return await client.GetFromJsonAsync<List<VdvStop>>(_configuration[StopsUrlKey], cancellationToken) ?? [];
    }
}
