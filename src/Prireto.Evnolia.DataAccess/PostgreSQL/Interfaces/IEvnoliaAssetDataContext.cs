/*
 * Exposes the asset schema's data context to callers: its DbSets, the Database and ChangeTracker
 * facades, and the save methods. It has both disposal interfaces, so an instance can sit in a
 * using or an await using block, as the providers use it through their factory.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Prireto.Evnolia.DataAccess.Domain.Asset;

namespace Prireto.Evnolia.DataAccess.PostgreSQL.Interfaces;

/// <summary>The EF Core data context of the asset schema, as its callers use it.</summary>
public interface IEvnoliaAssetDataContext : IDisposable, IAsyncDisposable
{
    DatabaseFacade Database { get; }
    ChangeTracker ChangeTracker { get; }
    DbSet<VehicleDto> Vehicles { get; }
    DbSet<AssetTypeDto> AssetTypes { get; }
    DbSet<AssetEnumDto> AssetEnums { get; }
    DbSet<ProductDto> Products { get; }
    DbSet<DemPropertyDto> DemProperties { get; }
    DbSet<ProductTypeDto> ProductTypes { get; }
    DbSet<ProductTypePropertyDto> ProductTypeProperties { get; }
    DbSet<ProductCategoryDto> ProductCategories { get; }
    DbSet<SystemConfigurationDto> SystemConfigurations { get; }
    DbSet<DisplayConfigurationDto> DisplayConfigurations { get; }
    DbSet<UiccPropertyDto> UiccProperties { get; }
    /// <summary>
    /// Returns the number of entries written to the database.
    /// </summary>
    int SaveChanges();
    Task<int> SaveChangesAsync(CancellationToken cancellationToken = default);
}
