/*
 * Contract for onboarding asset types: a paged list whose filter and pagination may both be
 * omitted, plus create, read, update and delete by int id. It also covers importing from a stream
 * and exporting to bytes. It shares its name with the other IAssetTypeServices but lives in a
 * separate namespace.
 */
using Prireto.Common.Core;
using Prireto.Common.Core.Model.Pagination;
using Prireto.Evnolia.Services.API.Domain.Onboarding.AssetType;

namespace Prireto.Evnolia.Services.API.Interfaces.Onboarding;

public interface IAssetTypeServices
{
    Task<Response<PagedResult<AssetTypeResponse>>> LoadAssetTypesAsync(AssetTypeFilterRequest? request = null, PaginationParams? pagination = null);
    Task<Response<AssetTypeResponse>> GetAssetTypeByIdAsync(int id);
    Task<Response<AssetTypeResponse>> CreateAssetTypeAsync(AssetTypeRequest request);
    Task<Response<AssetTypeResponse>> UpdateAssetTypeAsync(AssetTypeRequest request, int id);
    Task<Response<bool>> DeleteAssetTypeAsync(int id);
    Task<Response<AssetTypeImportResult>> ImportAssetTypesAsync(Stream stream);
    Task<Response<byte[]>> ExportAssetTypesAsync();
}
