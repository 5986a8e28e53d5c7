/*
 * Keeps the product types with their properties in a CachedSnapshot with a one-minute lifetime.
 * GetProductTypesAsync hands LoadAsync to the snapshot to load the list again when needed, and
 * falls back to the snapshot's Current list when loading throws.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Prireto.Evnolia.DataAccess.Domain.Asset;
using Prireto.Evnolia.DataAccess.Interfaces;
using Prireto.Evnolia.DataAccess.PostgreSQL.AppCode;
using Prireto.Evnolia.DataAccess.PostgreSQL.Interfaces;

namespace Prireto.Evnolia.DataAccess.PostgreSQL.Providers;

/// <summary>The product types with their properties in memory, loaded again when a minute old.</summary>
public class CachedProductTypeProvider : IProductTypeProvider
{
    private static readonly TimeSpan TimeToLive = TimeSpan.FromMinutes(1);

    private readonly IEvnoliaAssetDataContextFactory _dataContextFactory;
    private readonly ILogger<CachedProductTypeProvider> _logger;
    private readonly CachedSnapshot<IReadOnlyList<ProductTypeDto>> _productTypes = new(TimeToLive);

    public CachedProductTypeProvider(IEvnoliaAssetDataContextFactory dataContextFactory, ILoggerFactory loggerFactory)
    {
        _dataContextFactory = dataContextFactory;
        _logger = loggerFactory.CreateLogger<CachedProductTypeProvider>();
    }

    /// <summary>The product types; when loading fails (logged), the last ones loaded, or none.</summary>
    public async Task<IReadOnlyList<ProductTypeDto>> GetProductTypesAsync()
    {
        try
        {
            return await _productTypes.GetAsync(LoadAsync);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "CachedProductTypeProvider: loading the product types failed: [{exceptionMessage}]",
                exception.Message);
            // On failure the last list loaded comes back, or an empty list when none has loaded
            // yet, so the exception never reaches callers.
            return _productTypes.Current ?? [];
        }
    }

    private async Task<IReadOnlyList<ProductTypeDto>> LoadAsync()
    {
        await using var context = _dataContextFactory.Create(nameof(CachedProductTypeProvider));
        // The types come ordered by Id and each type's Properties by Id as well. AsNoTracking
        // keeps them out of the context, which is disposed as soon as the list is returned.
        return await context.ProductTypes.AsNoTracking()
            .Include(x => x.Properties.OrderBy(p => p.Id))
            .OrderBy(x => x.Id)
            .ToListAsync();
    }
}
