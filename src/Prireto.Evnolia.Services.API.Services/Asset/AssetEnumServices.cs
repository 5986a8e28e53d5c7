/*
 * Turns asset enum records from the data layer into dropdown items, either all of them or those
 * for one category, each in a sync and an async form. Every method calls the matching load on the
 * injected data service. A failed data response becomes an error carrying the data layer's message
 * and the calling method's name. Otherwise each record is mapped through UpdateFrom into a new
 * DropdownResponse, and the list is returned as a success with an empty message. The methods share
 * no state beyond the injected data service.
 */
using Prireto.Common.Core;
using Prireto.Evnolia.DataAccess.Domain.Asset;
using Prireto.Evnolia.DataAccess.Interfaces;
using Prireto.Evnolia.Services.API.Interfaces;
using Prireto.Evnolia.Services.API.Services.Extensions;
using Microsoft.Extensions.Logging;

namespace Prireto.Evnolia.Services.API.Services.Asset;

public class AssetEnumServices : IAssetEnumServices
{
    private IAssetEnumDataServices _dataServices;
    private ILogger<AssetEnumServices> _logger;

    public AssetEnumServices(IAssetEnumDataServices dataServices, ILoggerFactory loggerFactory)
    {
        _dataServices = dataServices;
        _logger = loggerFactory.CreateLogger<AssetEnumServices>();
    }

    /// <summary>
    /// Synchronous load of every asset enum. The other three methods follow the same steps with a
    /// different data call.
    /// </summary>
    public Response<IList<DropdownResponse>> LoadAssetEnumsDropdown()
    {
        var retList = new List<DropdownResponse>();

        var dataResponse = _dataServices.LoadAssetEnums();
        // The failure check comes before Value is read, so a failed load never yields a partial
        // list.
        if (!dataResponse.IsSuccess)
            return Response<IList<DropdownResponse>>.Error(dataResponse.Message, nameof(LoadAssetEnumsDropdown));

        // An empty data result passes this loop without adding anything and still returns a
        // success holding an empty list.
        foreach (var dto in dataResponse.Value)
        {
            var item = new DropdownResponse();
            item.UpdateFrom(dto);
            retList.Add(item);
        }

        // The empty string is the success message, and nameof tags the response with this method's
        // name so callers can tell which load produced it.
        return Response<IList<DropdownResponse>>.Success(retList, "", nameof(LoadAssetEnumsDropdown));
    }

    public async Task<Response<IList<DropdownResponse>>> LoadAssetEnumsDropdownAsync()
    {
        var retList = new List<DropdownResponse>();

        var dataResponse = await _dataServices.LoadAssetEnumsAsync();
        if (!dataResponse.IsSuccess)
            return Response<IList<DropdownResponse>>.Error(dataResponse.Message, nameof(LoadAssetEnumsDropdownAsync));

        foreach (var dto in dataResponse.Value)
        {
            var item = new DropdownResponse();
            item.UpdateFrom(dto);
            retList.Add(item);
        }

        return Response<IList<DropdownResponse>>.Success(retList, "", nameof(LoadAssetEnumsDropdownAsync));
    }

    /// <summary>
    /// The category string is handed to the data layer unchanged; no filtering or null check
    /// happens at this level.
    /// </summary>
    public Response<IList<DropdownResponse>> LoadAssetEnumsDropdownByCategory(string category)
    {
        var retList = new List<DropdownResponse>();

        var dataResponse = _dataServices.LoadAssetEnumsByCategory(category);
        if (!dataResponse.IsSuccess)
            return Response<IList<DropdownResponse>>.Error(dataResponse.Message,
                nameof(LoadAssetEnumsDropdownByCategory));

        foreach (var dto in dataResponse.Value)
        {
            var item = new DropdownResponse();
            item.UpdateFrom(dto);
            retList.Add(item);
        }

        return Response<IList<DropdownResponse>>.Success(retList, "", nameof(LoadAssetEnumsDropdownByCategory));
    }

    public async Task<Response<IList<DropdownResponse>>> LoadAssetEnumsDropdownByCategoryAsync(string category)
    {
        var retList = new List<DropdownResponse>();

        var dataResponse = await _dataServices.LoadAssetEnumsByCategoryAsync(category);
        // The error names the async method, so a caller sees whether the sync or the async path
        // failed.
        if (!dataResponse.IsSuccess)
            return Response<IList<DropdownResponse>>.Error(dataResponse.Message,
                nameof(LoadAssetEnumsDropdownByCategoryAsync));

        foreach (var dto in dataResponse.Value)
        {
            var item = new DropdownResponse();
            item.UpdateFrom(dto);
            retList.Add(item);
        }

        return Response<IList<DropdownResponse>>.Success(retList, "", nameof(LoadAssetEnumsDropdownByCategoryAsync));
    }
}
