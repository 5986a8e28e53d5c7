/*
 * Reads, filters, pages, creates, updates, deletes and saves vehicles; nearly every call is
 * awaitable and most return a Response.
 */
using Prireto.Common.Core;
using Prireto.Common.Core.Model.Pagination;
using Prireto.Evnolia.DataAccess.Domain.Asset;

namespace Prireto.Evnolia.DataAccess.Interfaces;

public interface IVehicleDataServices
{
    Task<Response<IList<VehicleDto>>> LoadVehiclesAsync(bool includeAssetType);
    /// <summary>
    /// The paged overload returns a PagedResult directly, with no Response around it.
    /// </summary>
    Task<PagedResult<VehicleDto>> LoadVehiclesAsync(DynamicFilterParams filterParams);
    Task<Response<IList<VehicleDto>>> FilterVehiclesAsync(string vehicleType, IList<string>? keywords = null);
    Task<Response<VehicleDto>> GetVehicleByIdAsync(string id, bool includeAssetType);
    Task<Response<VehicleDto>> GetVehicleWithDetailsByIdAsync(string id);
    Task<Response<VehicleDto>> CreateVehicleAsync(VehicleDto dto);
    Task<Response<VehicleDto>> UpdateVehicleAsync(VehicleDto dto);
    Task<Response<bool>> DeleteVehicleAsync(string id);
    /// <summary>
    /// The only blocking call here.
    /// </summary>
    Response<bool> UpdateVehicleAssetType(VehicleDto dto);
    Task<Response<bool>> SaveVehicleAsync(VehicleDto dto, bool includePropsFromOnboardingFile);
    /// <summary>
    /// includeDeviceLatestOnline is optional and defaults to false.
    /// </summary>
    Task<Response<bool>> SaveVehiclesAsync(IList<VehicleDto> dtos, bool includePropsFromOnboardingFile,
        bool includeDeviceLatestOnline = false);
    /// <summary>
    /// skipProducts and isAllProducts have no defaults, so each caller must choose both.
    /// </summary>
    Task<Response<bool>> SaveVehicleWithDetailsAsync(VehicleDto dto, bool includePropsFromOnboardingFile,
        bool skipProducts, bool isAllProducts);
}
