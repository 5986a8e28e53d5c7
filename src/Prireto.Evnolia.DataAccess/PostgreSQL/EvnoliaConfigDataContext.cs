using Microsoft.EntityFrameworkCore;
using Prireto.Evnolia.Domain.Config;

namespace Prireto.Evnolia.DataAccess.PostgreSQL;

/// <summary>
/// The config schema: the software products that can be deployed with their versions, and the base address
/// (MQTT address) of each piece of equipment by serial number.
/// </summary>
public class EvnoliaConfigDataContext : EvnoliaDbContextBase
{
    public const string Schema = "config";

    /// <summary>The shadow column of a software product that holds its product number.</summary>
    public const string ProductNo = "ProductNo";

    public EvnoliaConfigDataContext(DbContextOptions<EvnoliaConfigDataContext> options) : base(options)
    {
    }

    public DbSet<SoftwareProduct> SoftwareProducts => Set<SoftwareProduct>();
    public DbSet<EquipmentConfiguration> EquipmentConfigurations => Set<EquipmentConfiguration>();

    protected override string SchemaName => Schema;

    protected override void ConfigureEntities(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<SoftwareProduct>(entity =>
        {
            entity.ToTable("software_products");
            entity.Property<long>("Id");
            entity.HasKey("Id");
            entity.Property<string>(ProductNo).IsRequired();
            entity.HasIndex(ProductNo).IsUnique();
            entity.OwnsMany(x => x.Versions, version =>
            {
                version.ToTable("software_versions");
                version.WithOwner().HasForeignKey("SoftwareProductId");
                version.Property<long>("Id");
                version.HasKey("Id");
            });
        });

        // Only the serial number and base address are stored; the rest is read from the device when asked.
        modelBuilder.Entity<EquipmentConfiguration>(entity =>
        {
            entity.ToTable("equipment_configurations");
            entity.HasKey(x => x.SerialNo);
            entity.Property(x => x.SerialNo).ValueGeneratedNever();
            entity.Ignore(x => x.DpmSerialNo);
            entity.Ignore(x => x.McuFWVwersion);
            entity.Ignore(x => x.CpuSWversion);
            entity.Ignore(x => x.FpgaFWversion);
            entity.Ignore(x => x.WebserverVersion);
            entity.Ignore(x => x.CompanyId);
            entity.Ignore(x => x.LocationId);
            entity.Ignore(x => x.PositionId);
            entity.Ignore(x => x.InstalledSoftware);
        });
    }
}
