/*
 * Contract for listing AssetType records, all or filtered by AssetClass, and for fetching,
 * creating, updating and deleting them. Every operation has a blocking form and a Task-returning
 * twin, and each wraps its result in Response. Creation takes the AssetClass apart from the
 * AssetTypeModel, while an update takes only an id and the model.
 */
using Prireto.Common.Core;
using Prireto.Evnolia.Domain.Enumerations;
using Prireto.Evnolia.Services.API.Domain.Asset;

namespace Prireto.Evnolia.Services.API.Interfaces;

public interface IAssetTypeServices
{
    Response<IList<AssetType>> LoadAssetTypes();
    Task<Response<IList<AssetType>>> LoadAssetTypesAsync();
    Response<IList<AssetType>> LoadAssetTypesByClass(AssetClass assetClass);
    Task<Response<IList<AssetType>>> LoadAssetTypesByClassAsync(AssetClass assetClass);
    /// <summary>
    /// The id here is a vehicle id, not an asset type id.
    /// </summary>
    Response<AssetType> GetAssetTypeByVehicleId(int id);
    Task<Response<AssetType>> GetAssetTypeByVehicleIdAsync(int id);
    Response<AssetType> CreateAssetType(AssetTypeModel model, AssetClass assetClass);
    Task<Response<AssetType>> CreateAssetTypeAsync(AssetTypeModel model, AssetClass assetClass);
    Response<AssetType> UpdateAssetType(int id, AssetTypeModel model);
    Task<Response<AssetType>> UpdateAssetTypeAsync(int id, AssetTypeModel model);
    Response<bool> DeleteAssetType(int id);
    Task<Response<bool>> DeleteAssetTypeAsync(int id);
}
