// Stand-in for the maker's library Prireto.Onboarding (not served by any registry).
using Prireto.Common.Core;
using Prireto.Common.Core.Model.Pagination;
using Prireto.Onboarding.DataAccess.Domain;

namespace Prireto.Onboarding.DataAccess.Interfaces;

public interface IVehicleGroupDataAccessServices
{
    Task<Response<PagedResult<VehicleGroupDto>>> LoadVehicleGroupsAsync(VehicleGroupFilter? filter = null, PaginationParams? pagination = null);
    Task<Response<VehicleGroupDto>> GetVehicleGroupByIdAsync(int id);
    Task<Response<VehicleGroupDto>> CreateVehicleGroupAsync(VehicleGroupDto dto);
    Task<Response<VehicleGroupDto>> UpdateVehicleGroupAsync(VehicleGroupDto dto);
    Task<Response<bool>> DeleteVehicleGroupAsync(int id);
    Task<Response<bool>> ImportVehicleGroupsAsync(IAsyncEnumerable<VehicleGroupDto> items);
}
