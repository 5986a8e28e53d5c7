/*
 * Reads asset enumeration rows, either all of them or one category's, each call through its own
 * no-tracking data context. The sync and async methods come in pairs with matching bodies, and
 * each runs inside DataServiceCall with the logger and the method name. All four methods sort
 * through Ordered, by category and then id. The category pair adds a case-insensitive filter in
 * ByCategory, and a blank category returns an Error response before any context is opened.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Prireto.Common.Core;
using Prireto.Evnolia.DataAccess.Domain.Asset;
using Prireto.Evnolia.DataAccess.Interfaces;
using Prireto.Evnolia.DataAccess.PostgreSQL.AppCode;
using Prireto.Evnolia.DataAccess.PostgreSQL.Interfaces;

namespace Prireto.Evnolia.DataAccess.PostgreSQL.Services;

/// <summary>The asset enumerations (asset.asset_enums): the entries of the asset dropdowns, by category.</summary>
public class AssetEnumDataServices : IAssetEnumDataServices
{
    private readonly IEvnoliaAssetDataContextFactory _dataContextFactory;
    private readonly ILogger<AssetEnumDataServices> _logger;

    public AssetEnumDataServices(IEvnoliaAssetDataContextFactory dataContextFactory, ILoggerFactory loggerFactory)
    {
        _dataContextFactory = dataContextFactory;
        _logger = loggerFactory.CreateLogger<AssetEnumDataServices>();
    }

    public Response<IList<AssetEnumDto>> LoadAssetEnums()
    {
        return DataServiceCall.Run(_logger, nameof(LoadAssetEnums), () =>
        {
            using var context = _dataContextFactory.Create(nameof(LoadAssetEnums));
            // ToList runs the query inside the lambda, before the context is disposed at its end;
            // the query itself is not sent until then.
            IList<AssetEnumDto> result = Ordered(context.AssetEnums.AsNoTracking()).ToList();
            return Response<IList<AssetEnumDto>>.Success(result, "", nameof(LoadAssetEnums));
        });
    }

    public Task<Response<IList<AssetEnumDto>>> LoadAssetEnumsAsync()
    {
        return DataServiceCall.RunAsync(_logger, nameof(LoadAssetEnumsAsync), async () =>
        {
            await using var context = _dataContextFactory.Create(nameof(LoadAssetEnumsAsync));
            IList<AssetEnumDto> result = await Ordered(context.AssetEnums.AsNoTracking()).ToListAsync();
            return Response<IList<AssetEnumDto>>.Success(result, "", nameof(LoadAssetEnumsAsync));
        });
    }

    /// <summary>The entries of one category (compared without case); a category is needed (Error when empty).</summary>
    public Response<IList<AssetEnumDto>> LoadAssetEnumsByCategory(string category)
    {
        return DataServiceCall.Run(_logger, nameof(LoadAssetEnumsByCategory), () =>
        {
            // The check happens before any context is created, and null, empty and whitespace-only
            // categories all get the NoCategory error.
            if (string.IsNullOrWhiteSpace(category))
            {
                return NoCategory(nameof(LoadAssetEnumsByCategory));
            }

            using var context = _dataContextFactory.Create(nameof(LoadAssetEnumsByCategory));
            IList<AssetEnumDto> result = ByCategory(context, category).ToList();
            return Response<IList<AssetEnumDto>>.Success(result, "", nameof(LoadAssetEnumsByCategory));
        });
    }

    public Task<Response<IList<AssetEnumDto>>> LoadAssetEnumsByCategoryAsync(string category)
    {
        return DataServiceCall.RunAsync(_logger, nameof(LoadAssetEnumsByCategoryAsync), async () =>
        {
            if (string.IsNullOrWhiteSpace(category))
            {
                return NoCategory(nameof(LoadAssetEnumsByCategoryAsync));
            }

            await using var context = _dataContextFactory.Create(nameof(LoadAssetEnumsByCategoryAsync));
            IList<AssetEnumDto> result = await ByCategory(context, category).ToListAsync();
            return Response<IList<AssetEnumDto>>.Success(result, "", nameof(LoadAssetEnumsByCategoryAsync));
        });
    }

    private static IQueryable<AssetEnumDto> ByCategory(IEvnoliaAssetDataContext context, string category)
    {
        // The argument is trimmed and lowered once in memory, while the column side is lowered in
        // the query, so ' Colour ' matches rows stored as 'COLOUR' or 'colour'; spaces stored
        // around the column value are not trimmed.
        var lowerCategory = category.Trim().ToLower();
        return Ordered(context.AssetEnums.AsNoTracking().Where(x => x.Category.ToLower() == lowerCategory));
    }

    private static IQueryable<AssetEnumDto> Ordered(IQueryable<AssetEnumDto> query)
    {
        // ThenBy on Id fixes the order of rows within a category, so repeated calls list them the
        // same way.
        return query.OrderBy(x => x.Category).ThenBy(x => x.Id);
    }

    private static Response<IList<AssetEnumDto>> NoCategory(string method)
    {
        return Response<IList<AssetEnumDto>>.Error("A category is needed to load asset enumerations", method);
    }
}
