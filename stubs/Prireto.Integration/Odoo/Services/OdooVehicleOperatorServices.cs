// Stand-in for the maker's library Prireto.Integration.Odoo (not served by any registry): the operators read from
// Odoo's API (here the file server on 127.0.0.1 over stubs/www/odoo).
using Prireto.Common.Core;
using Prireto.Common.Core.Extensions;
using Prireto.Integration.Odoo.API.Domain.Vehicle;
using Prireto.Integration.Odoo.Interfaces;

namespace Prireto.Integration.Odoo.Services;

/// <summary>Reads the JSON list of operators at <c>{BaseUrl}/api/operators</c>.</summary>
public class OdooVehicleOperatorServices : IOdooVehicleOperatorServices
{
    private readonly IOdooConfigurationProvider _configurationProvider;
    private readonly IHttpClientFactory _httpClientFactory;

    public OdooVehicleOperatorServices(IOdooConfigurationProvider configurationProvider, IHttpClientFactory httpClientFactory)
    {
        _configurationProvider = configurationProvider;
        _httpClientFactory = httpClientFactory;
    }

    public async Task<Response<IList<VehicleOperator>>> LoadOperatorsAsync()
    {
        using var client = _httpClientFactory.CreateClient();
        return await client.GetAndParseAsync<IList<VehicleOperator>>($"{_configurationProvider.Get().BaseUrl.TrimEnd('/')}/api/operators");
    }
}
