/*
 * Contract for vehicle groups, shaped like the onboarding asset type contract. It offers a paged
 * list with optional filter and pagination, and create, read, update and delete by int id, where
 * update takes the request before the id. It also covers import from a stream returning an import
 * result, and export to a byte array.
 */
using Prireto.Common.Core;
using Prireto.Common.Core.Model.Pagination;
using Prireto.Evnolia.Services.API.Domain.Onboarding.VehicleGroup;

namespace Prireto.Evnolia.Services.API.Interfaces.Onboarding;

public interface IVehicleGroupServices
{
    Task<Response<PagedResult<VehicleGroupResponse>>> LoadVehicleGroupsAsync(VehicleGroupFilterRequest? request = null, PaginationParams? pagination = null);
    Task<Response<VehicleGroupResponse>> GetVehicleGroupByIdAsync(int id);
    Task<Response<VehicleGroupResponse>> CreateVehicleGroupAsync(VehicleGroupRequest request);
    Task<Response<VehicleGroupResponse>> UpdateVehicleGroupAsync(VehicleGroupRequest request, int id);
    Task<Response<bool>> DeleteVehicleGroupAsync(int id);
    Task<Response<VehicleGroupImportResult>> ImportVehicleGroupsAsync(Stream stream);
    Task<Response<byte[]>> ExportVehicleGroupsAsync();
}
