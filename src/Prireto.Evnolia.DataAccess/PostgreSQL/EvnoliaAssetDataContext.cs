/*
 * Maps the asset schema: vehicles own products, products own property values in seven tables of
 * one shape, and product types own their property definitions. Delete rules form chains: removing
 * a vehicle cascades to its products and their values, while an asset type, category or product
 * type still in use blocks the delete. Property values join their product by vehicle, product type
 * and module instead of by product Id.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Prireto.Evnolia.DataAccess.Domain.Asset;
using Prireto.Evnolia.DataAccess.PostgreSQL.Interfaces;

namespace Prireto.Evnolia.DataAccess.PostgreSQL;

/// <summary>
/// The asset schema: vehicles and their products with the products' property values, asset types and enumerations,
/// product types with their properties and categories, system and display configurations, UICC properties.
/// </summary>
public class EvnoliaAssetDataContext : EvnoliaDbContextBase, IEvnoliaAssetDataContext
{
    public const string Schema = "asset";

    public EvnoliaAssetDataContext(DbContextOptions<EvnoliaAssetDataContext> options) : base(options)
    {
    }

    public DbSet<VehicleDto> Vehicles => Set<VehicleDto>();
    public DbSet<AssetTypeDto> AssetTypes => Set<AssetTypeDto>();
    public DbSet<AssetEnumDto> AssetEnums => Set<AssetEnumDto>();
    public DbSet<ProductDto> Products => Set<ProductDto>();
    /// <summary>
    /// Only DEM values have a set here; the other six property tables are reached through
    /// ProductDto navigations or Set&lt;T&gt;().
    /// </summary>
    public DbSet<DemPropertyDto> DemProperties => Set<DemPropertyDto>();
    public DbSet<ProductTypeDto> ProductTypes => Set<ProductTypeDto>();
    public DbSet<ProductTypePropertyDto> ProductTypeProperties => Set<ProductTypePropertyDto>();
    public DbSet<ProductCategoryDto> ProductCategories => Set<ProductCategoryDto>();
    public DbSet<SystemConfigurationDto> SystemConfigurations => Set<SystemConfigurationDto>();
    public DbSet<DisplayConfigurationDto> DisplayConfigurations => Set<DisplayConfigurationDto>();
    public DbSet<UiccPropertyDto> UiccProperties => Set<UiccPropertyDto>();

    protected override string SchemaName => Schema;

    protected override void ConfigureEntities(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<AssetTypeDto>(entity =>
        {
            entity.ToTable("asset_types");
            entity.HasKey(x => x.Id);
        });

        modelBuilder.Entity<AssetEnumDto>(entity =>
        {
            entity.ToTable("asset_enums");
            entity.HasKey(x => x.Id);
            entity.HasIndex(x => x.Category);
        });

        modelBuilder.Entity<VehicleDto>(entity =>
        {
            entity.ToTable("vehicles");
            entity.HasKey(x => x.Id);
            // The caller supplies the string Id; EF generates none.
            entity.Property(x => x.Id).ValueGeneratedNever();
            // Restrict: deleting an asset type that vehicles still reference fails instead of
            // removing or orphaning them.
            entity.HasOne(x => x.AssetType)
                .WithMany()
                .HasForeignKey(x => x.AssetTypeId)
                .OnDelete(DeleteBehavior.Restrict);
            // Cascade: deleting a vehicle deletes its products, and through ConfigureProperties
            // their property values as well.
            entity.HasMany(x => x.Products)
                .WithOne(x => x.Vehicle)
                .HasForeignKey(x => x.VehicleId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<ProductCategoryDto>(entity =>
        {
            entity.ToTable("product_categories");
            entity.HasKey(x => x.Id);
        });

        modelBuilder.Entity<ProductTypeDto>(entity =>
        {
            entity.ToTable("product_types");
            entity.HasKey(x => x.Id);
            // No navigation on either side; the category is tied only through CategoryId, and a
            // category in use cannot be deleted.
            entity.HasOne<ProductCategoryDto>()
                .WithMany()
                .HasForeignKey(x => x.CategoryId)
                .OnDelete(DeleteBehavior.Restrict);
            // Deleting a product type removes its property definitions, which in turn removes the
            // values that point at them.
            entity.HasMany(x => x.Properties)
                .WithOne()
                .HasForeignKey(x => x.ProductTypeId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<ProductTypePropertyDto>(entity =>
        {
            entity.ToTable("product_type_properties");
            entity.HasKey(x => x.Id);
        });

        modelBuilder.Entity<ProductDto>(entity =>
        {
            entity.ToTable("products");
            // Besides Id, vehicle, product type and module form an alternate key; EF treats key
            // values as unchangeable, so changing any of the three on a tracked product fails.
            entity.HasKey(x => x.Id);
            // A product is one product type in one module of a vehicle; its property values point at that triple.
            entity.HasAlternateKey(x => new { x.VehicleId, x.ProductTypeId, x.Module });
            // Restrict: a product type that products still use cannot be deleted.
            entity.HasOne(x => x.ProductType)
                .WithMany()
                .HasForeignKey(x => x.ProductTypeId)
                .OnDelete(DeleteBehavior.Restrict);
            // Each call ties one property list to the product by the composite key; the seven
            // lists share one setup because they share the base class.
            ConfigureProperties(entity, x => x.CpuProperties);
            ConfigureProperties(entity, x => x.PoeProperties);
            ConfigureProperties(entity, x => x.SysProperties);
            ConfigureProperties(entity, x => x.VcgProperties);
            ConfigureProperties(entity, x => x.CamProperties);
            ConfigureProperties(entity, x => x.DemProperties);
            ConfigureProperties(entity, x => x.DpmProperties);
        });

        // Every property kind gets its own table with the same key, property definition link and
        // unique index.
        ConfigurePropertyTable<CpuPropertyDto>(modelBuilder, "cpu_properties");
        ConfigurePropertyTable<PoePropertyDto>(modelBuilder, "poe_properties");
        ConfigurePropertyTable<SysPropertyDto>(modelBuilder, "sys_properties");
        ConfigurePropertyTable<VcgPropertyDto>(modelBuilder, "vcg_properties");
        ConfigurePropertyTable<CamPropertyDto>(modelBuilder, "cam_properties");
        ConfigurePropertyTable<DemPropertyDto>(modelBuilder, "dem_properties");
        ConfigurePropertyTable<DpmPropertyDto>(modelBuilder, "dpm_properties");

        modelBuilder.Entity<SystemConfigurationDto>(entity =>
        {
            entity.ToTable("system_configurations");
            entity.HasKey(x => x.Id);
            // SystemConfigurationDto has no ProductTypeId property, so the foreign key is a shadow
            // column named by string; deleting the product type deletes its configuration rows.
            entity.HasOne(x => x.ProductType)
                .WithMany()
                .HasForeignKey("ProductTypeId")
                .OnDelete(DeleteBehavior.Cascade);
            entity.HasIndex(x => x.ConfigId);
        });

        modelBuilder.Entity<DisplayConfigurationDto>(entity =>
        {
            entity.ToTable("display_configurations");
            entity.HasKey(x => x.Id);
            entity.HasIndex(x => x.VehicleId);
        });

        modelBuilder.Entity<UiccPropertyDto>(entity =>
        {
            entity.ToTable("uicc_properties");
            entity.HasKey(x => x.Id);
            // Unique: one row per vehicle, device type and property name, so an upsert has to
            // update an existing row instead of adding another.
            entity.HasIndex(x => new { x.VehicleId, x.DeviceType, x.Name }).IsUnique();
        });
    }

    /// <summary>
    /// Links a product to one list of values by VehicleId, ProductTypeId and Module on both sides,
    /// the alternate key above: a value row for vehicle V1, type 3, module A belongs to the product
    /// with those three values, and deleting that product deletes the row.
    /// </summary>
    private static void ConfigureProperties<TProperty>(EntityTypeBuilder<ProductDto> product,
        System.Linq.Expressions.Expression<Func<ProductDto, IEnumerable<TProperty>?>> navigation)
        where TProperty : ProductPropertyBaseDto
    {
        product.HasMany(navigation)
            .WithOne()
            .HasForeignKey(x => new { x.VehicleId, x.ProductTypeId, x.Module })
            .HasPrincipalKey(x => new { x.VehicleId, x.ProductTypeId, x.Module })
            .OnDelete(DeleteBehavior.Cascade);
    }

    private static void ConfigurePropertyTable<TProperty>(ModelBuilder modelBuilder, string table)
        where TProperty : ProductPropertyBaseDto
    {
        modelBuilder.Entity<TProperty>(entity =>
        {
            entity.ToTable(table);
            entity.HasKey(x => x.Id);
            // Deleting a property definition deletes its values in this table.
            entity.HasOne(x => x.ProductTypeProperty)
                .WithMany()
                .HasForeignKey(x => x.ProductTypePropertyId)
                .OnDelete(DeleteBehavior.Cascade);
            // Unique: a product holds at most one value per property definition, so a second
            // insert with the same four values fails.
            entity.HasIndex(x => new { x.VehicleId, x.ProductTypeId, x.Module, x.ProductTypePropertyId }).IsUnique();
        });
    }
}
