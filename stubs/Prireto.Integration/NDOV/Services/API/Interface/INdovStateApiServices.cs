// Stand-in for the maker's library Prireto.Integration.NDOV (not served by any registry): the NDOV state of the vehicles.
using Prireto.Common.Core;
using Prireto.Integration.NDOV.Domain.API;

namespace Prireto.Integration.NDOV.Services.API.Interface;

public interface INdovStateApiServices
{
    Task<Response<IList<NdovState>>> LoadNdovStateListAsync();

    Response<NdovState> GetFullNdovStateByVehicleNo(string vehicleNo);
}
