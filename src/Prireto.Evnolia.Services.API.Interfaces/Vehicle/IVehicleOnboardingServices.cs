/*
 * Contract for vehicle onboarding. It covers syncing a VehicleDto, with products skipped by
 * default, or a vehicle's asset type, and saving onboarding data for all vehicles or one id. It
 * also covers updating vehicles from an onboarding Excel file or an API, for all vehicles or one
 * id, and fetching API onboarding data keyed by string, optionally storing it in cache.
 */
using Prireto.Common.Core;
using Prireto.Evnolia.DataAccess.Domain.Asset;
using Prireto.Evnolia.Domain.Asset;

namespace Prireto.Evnolia.Services.API.Interfaces.Vehicle;

public interface IVehicleOnboardingServices
{
    Task<Response<bool>> SyncVehicleAsync(VehicleDto dto, bool skipProducts = true);
    Task<Response<bool>> SyncVehicleAssetTypeAsync(string id);
    Task<Response<bool>> SaveOnboardingDataAsync(bool isAllProducts = true);
    Task<Response<bool>> SaveOnboardingDataByIdAsync(string id, bool isAllProducts = true);
    Task<Response<bool>> UpdateVehicleFromOnboardingExcelFileAsync();
    Task<Response<bool>> UpdateVehicleFromOnboardingExcelFileByIdAsync(string id);
    Task<Response<IDictionary<string, VehicleOnboardingData>>> GetOnboardingDataListFromApiAsync(bool storeItemToCache = false);
    Task<Response<bool>> UpdateVehicleFromOnboardingApiAsync();
    Task<Response<bool>> UpdateVehicleFromOnboardingApiByIdAsync(string id);
}
