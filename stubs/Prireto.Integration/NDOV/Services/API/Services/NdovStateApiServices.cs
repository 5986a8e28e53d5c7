// Stand-in for the maker's library Prireto.Integration.NDOV (not served by any registry): the NDOV state of the vehicles.
using Prireto.Common.Core;
using Prireto.Integration.NDOV.DataAccess.Interfaces;
using Prireto.Integration.NDOV.Domain.API;
using Prireto.Integration.NDOV.Services.API.Interface;

namespace Prireto.Integration.NDOV.Services.API.Services;

public class NdovStateApiServices : INdovStateApiServices
{
    private readonly INdovDataStateServices _dataStateServices;

    public NdovStateApiServices(INdovDataStateServices dataStateServices)
    {
        _dataStateServices = dataStateServices;
    }

    public async Task<Response<IList<NdovState>>> LoadNdovStateListAsync() =>
        Response<IList<NdovState>>.Success(await _dataStateServices.LoadStatesAsync());

    /// <summary>An error for a vehicle number that is not a KV6 one or a vehicle without messages.</summary>
    public Response<NdovState> GetFullNdovStateByVehicleNo(string vehicleNo)
    {
        var state = int.TryParse(vehicleNo, out var number)
            ? _dataStateServices.LoadStatesAsync(number).GetAwaiter().GetResult().FirstOrDefault()
            : null;
        return state is null
            ? Response<NdovState>.Error($"No NDOV state of vehicle {vehicleNo}", nameof(GetFullNdovStateByVehicleNo))
            : Response<NdovState>.Success(state);
    }
}
