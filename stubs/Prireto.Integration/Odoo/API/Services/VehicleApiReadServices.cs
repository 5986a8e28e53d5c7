// Stand-in for the maker's library Prireto.Integration.Odoo (not served by any registry): the vehicles read from
// Odoo's API (here the file server on 127.0.0.1 over stubs/www/odoo).
using Prireto.Common.Core;
using Prireto.Common.Core.Extensions;
using Prireto.Integration.Odoo.API.Domain.Vehicle;
using Prireto.Integration.Odoo.API.Interfaces;
using Prireto.Integration.Odoo.Interfaces;

namespace Prireto.Integration.Odoo.API.Services;

/// <summary>Reads the JSON list of an operator's vehicles, with their devices and tickets, at
/// <c>{BaseUrl}/api/vehicles/{operatorId}</c>.</summary>
public class VehicleApiReadServices : IVehicleApiReadServices
{
    private readonly IOdooConfigurationProvider _configurationProvider;
    private readonly IHttpClientFactory _httpClientFactory;

    public VehicleApiReadServices(IOdooConfigurationProvider configurationProvider, IHttpClientFactory httpClientFactory)
    {
        _configurationProvider = configurationProvider;
        _httpClientFactory = httpClientFactory;
    }

    public async Task<Response<IList<Vehicle>>> LoadVehiclesByOperatorAsync(int operatorId)
    {
        using var client = _httpClientFactory.CreateClient();
        return await client.GetAndParseAsync<IList<Vehicle>>(
            $"{_configurationProvider.Get().BaseUrl.TrimEnd('/')}/api/vehicles/{operatorId}");
    }
}
