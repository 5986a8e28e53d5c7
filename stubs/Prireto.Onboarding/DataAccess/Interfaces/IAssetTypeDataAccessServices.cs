// Stand-in for the maker's library Prireto.Onboarding (not served by any registry).
using Prireto.Common.Core;
using Prireto.Common.Core.Model.Pagination;
using Prireto.Onboarding.DataAccess.Domain;

namespace Prireto.Onboarding.DataAccess.Interfaces;

public interface IAssetTypeDataAccessServices
{
    Task<Response<PagedResult<AssetTypeDto>>> LoadAssetTypesAsync(AssetTypeFilter? filter = null, PaginationParams? pagination = null);
    Task<Response<AssetTypeDto>> GetAssetTypeByIdAsync(int id);
    Task<Response<AssetTypeDto>> CreateAssetTypeAsync(AssetTypeDto dto);
    Task<Response<AssetTypeDto>> UpdateAssetTypeAsync(AssetTypeDto dto);
    Task<Response<bool>> DeleteAssetTypeAsync(int id);
    Task<Response<bool>> ImportAssetTypesAsync(IAsyncEnumerable<AssetTypeDto> items);
}
