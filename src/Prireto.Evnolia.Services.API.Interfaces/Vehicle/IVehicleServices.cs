/*
 * Contract for vehicle records: listing, optionally without devices, or as a filtered page;
 * loading trains; filtering by type and keywords; fetching with or without details; create, update
 * and delete; batch updates; and counting by config id. The AssetVehicle alias is needed because a
 * bare Vehicle inside this namespace would resolve to the Vehicle namespace.
 */
using Prireto.Common.Core;
using Prireto.Common.Core.Model.Pagination;
using Prireto.Evnolia.Services.API.Domain.Asset;
using AssetVehicle = Prireto.Evnolia.Services.API.Domain.Asset.Vehicle;

namespace Prireto.Evnolia.Services.API.Interfaces.Vehicle;

public interface IVehicleServices
{
    Task<Response<IList<AssetVehicle>>> LoadVehiclesAsync(bool includeDevices = true);
    /// <summary>
    /// This overload pages by DynamicFilterParams and returns a PagedResult directly, without a
    /// Response wrapper.
    /// </summary>
    Task<PagedResult<AssetVehicle>> LoadVehiclesAsync(DynamicFilterParams filterParams);
    Task<Response<AssetVehicle>> LoadVehicleByIdAsync(string vehicleId, bool includeDevices = true);
    Task<Response<IList<Train>>> LoadTrainAsync();
    Task<Response<Train>> LoadTrainAsync(string id);
    Task<Response<IList<AssetVehicle>>> FilterVehiclesAsync(string vehicleType);
    Task<Response<IList<AssetVehicle>>> FilterVehiclesAsync(string vehicleType, string keywords);
    Task<Response<VehicleDetail>> GetVehicleWithDetailsByIdAsync(string id);
    Task<Response<AssetVehicle>> GetVehicleByIdAsync(string id);
    Task<Response<AssetVehicle>> CreateVehicleAsync(VehicleCreateModel model);
    Task<Response<AssetVehicle>> UpdateVehicleAsync(string id, VehicleUpdateModel model);
    Task<Response<bool>> DeleteVehicleAsync(string id);
    Task<Response<bool>> UpdateVehiclesAsync(IList<AssetVehicle> vehicles, bool includeDeviceLatestOnline = false);
    /// <summary>
    /// Returns a plain int count rather than a Response.
    /// </summary>
    Task<int> GetDemCountByConfigIdAsync(int configId);
}
