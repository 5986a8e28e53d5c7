/*
 * Reads every product category ordered by id, in a synchronous and an asynchronous form. Each call
 * creates its own data context from the factory, named after the calling method, and disposes it
 * when done. The query runs inside DataServiceCall with the logger and method name, and the list
 * comes back wrapped in a successful Response. Rows are read without change tracking because the
 * context ends with the call and nothing is saved.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Prireto.Common.Core;
using Prireto.Evnolia.DataAccess.Domain.Asset;
using Prireto.Evnolia.DataAccess.Interfaces;
using Prireto.Evnolia.DataAccess.PostgreSQL.AppCode;
using Prireto.Evnolia.DataAccess.PostgreSQL.Interfaces;

namespace Prireto.Evnolia.DataAccess.PostgreSQL.Services;

/// <summary>The product categories (asset.product_categories).</summary>
public class ProductCategoryDataServices : IProductCategoryDataServices
{
    /// <summary>
    /// No context is held by the class; every method asks the factory for a fresh one and disposes
    /// it, so instances keep no database state between calls.
    /// </summary>
    private readonly IEvnoliaAssetDataContextFactory _dataContextFactory;
    private readonly ILogger<ProductCategoryDataServices> _logger;

    public ProductCategoryDataServices(IEvnoliaAssetDataContextFactory dataContextFactory, ILoggerFactory loggerFactory)
    {
        _dataContextFactory = dataContextFactory;
        _logger = loggerFactory.CreateLogger<ProductCategoryDataServices>();
    }

    public Response<IList<ProductCategoryDto>> LoadProductCategories()
    {
        return DataServiceCall.Run(_logger, nameof(LoadProductCategories), () =>
        {
            using var context = _dataContextFactory.Create(nameof(LoadProductCategories));
            // Ordering by id keeps the list order stable between calls, and AsNoTracking skips
            // snapshotting entities that are only read.
            IList<ProductCategoryDto> result = context.ProductCategories.AsNoTracking().OrderBy(x => x.Id).ToList();
            return Response<IList<ProductCategoryDto>>.Success(result, "", nameof(LoadProductCategories));
        });
    }

    public Task<Response<IList<ProductCategoryDto>>> LoadProductCategoriesAsync()
    {
        return DataServiceCall.RunAsync(_logger, nameof(LoadProductCategoriesAsync), async () =>
        {
            await using var context = _dataContextFactory.Create(nameof(LoadProductCategoriesAsync));
            // Same query as the synchronous form, with the list read by ToListAsync so no thread
            // waits on the database.
            IList<ProductCategoryDto> result = await context.ProductCategories.AsNoTracking().OrderBy(x => x.Id).ToListAsync();
            return Response<IList<ProductCategoryDto>>.Success(result, "", nameof(LoadProductCategoriesAsync));
        });
    }
}
