/*
 * Reads asset enumerations, all of them or one category's, each as a blocking and an awaitable
 * call returning a Response.
 */
using Prireto.Common.Core;
using Prireto.Evnolia.DataAccess.Domain.Asset;

namespace Prireto.Evnolia.DataAccess.Interfaces;

public interface IAssetEnumDataServices
{
    Response<IList<AssetEnumDto>> LoadAssetEnums();
    Task<Response<IList<AssetEnumDto>>> LoadAssetEnumsAsync();
    Response<IList<AssetEnumDto>> LoadAssetEnumsByCategory(string category);
    Task<Response<IList<AssetEnumDto>>> LoadAssetEnumsByCategoryAsync(string category);
}
