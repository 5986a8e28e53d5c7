/*
 * Reads, creates, updates and deletes asset types, each operation offered as a blocking and an
 * awaitable call that returns its result inside a Response.
 */
using System.Linq.Expressions;
using Prireto.Common.Core;
using Prireto.Evnolia.DataAccess.Domain.Asset;

namespace Prireto.Evnolia.DataAccess.Interfaces;

public interface IAssetTypeDataServices
{
    Response<IList<AssetTypeDto>> LoadAssetTypes();
    Task<Response<IList<AssetTypeDto>>> LoadAssetTypesAsync();
    /// <summary>
    /// Takes an expression tree rather than a delegate, so an implementation can pass the filter on
    /// to a LINQ provider.
    /// </summary>
    Response<IList<AssetTypeDto>> LoadAssetTypesByCriteria(Expression<Func<AssetTypeDto, bool>> criteria);
    Task<Response<IList<AssetTypeDto>>> LoadAssetTypesByCriteriaAsync(Expression<Func<AssetTypeDto, bool>> criteria);
    Response<AssetTypeDto> GetAssetTypeById(int id);
    Task<Response<AssetTypeDto>> GetAssetTypeByIdAsync(int id);
    Response<AssetTypeDto> CreateAssetType(AssetTypeDto dto);
    Task<Response<AssetTypeDto>> CreateAssetTypeAsync(AssetTypeDto dto);
    Response<AssetTypeDto> UpdateAssetType(AssetTypeDto dto);
    Task<Response<AssetTypeDto>> UpdateAssetTypeAsync(AssetTypeDto dto);
    Response<bool> DeleteAssetType(int id);
    Task<Response<bool>> DeleteAssetTypeAsync(int id);
}
