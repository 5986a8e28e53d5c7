using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Prireto.Evnolia.DataAccess.Domain.Asset;

namespace Prireto.Evnolia.DataAccess.PostgreSQL.Interfaces;

/// <summary>The EF Core data context of the asset schema, as its callers use it.</summary>
public interface IEvnoliaAssetDataContext : IDisposable, IAsyncDisposable
{
    DatabaseFacade Database { get; }
    DbSet<ProductDto> Products { get; }
    DbSet<ProductTypeDto> ProductTypes { get; }
    DbSet<ProductTypePropertyDto> ProductTypeProperties { get; }
    Task<int> SaveChangesAsync(CancellationToken cancellationToken = default);
}
