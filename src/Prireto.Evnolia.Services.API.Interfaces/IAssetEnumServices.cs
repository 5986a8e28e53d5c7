/*
 * Contract for loading asset enum dropdown entries, either all of them or one category's, wrapped
 * in Response, in sync and async forms.
 */
using Prireto.Common.Core;

namespace Prireto.Evnolia.Services.API.Interfaces;

public interface IAssetEnumServices
{
    Response<IList<DropdownResponse>> LoadAssetEnumsDropdown();
    Task<Response<IList<DropdownResponse>>> LoadAssetEnumsDropdownAsync();
    Response<IList<DropdownResponse>> LoadAssetEnumsDropdownByCategory(string category);
    Task<Response<IList<DropdownResponse>>> LoadAssetEnumsDropdownByCategoryAsync(string category);
}
