/*
 * Maps device update plans, their per-device results and device information to three tables in the
 * device_config schema.
 */
using Microsoft.EntityFrameworkCore;
using Prireto.Evnolia.Domain.Config;

namespace Prireto.Evnolia.DataAccess.PostgreSQL;

/// <summary>The device_config schema: the device update plans, how they went on each device, and the devices' information.</summary>
public class DeviceConfigDataContext : EvnoliaDbContextBase
{
    public const string Schema = "device_config";

    /// <summary>The shadow column of a device update plan.</summary>
    public const string PlanCreatedAt = "CreatedAt";

    public DeviceConfigDataContext(DbContextOptions<DeviceConfigDataContext> options) : base(options)
    {
    }

    public DbSet<DeviceUpdateResult> DeviceUpdateResults => Set<DeviceUpdateResult>();
    public DbSet<DeviceInfo> DeviceInfos => Set<DeviceInfo>();

    protected override string SchemaName => Schema;

    protected override void ConfigureEntities(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<DeviceUpdatePlan>(entity =>
        {
            entity.ToTable("device_update_plans");
            entity.HasKey(x => x.Id);
            // A shadow property with no CLR member; the database fills it with now() when a plan
            // is inserted without it.
            entity.Property<DateTime>(PlanCreatedAt).HasDefaultValueSql("now()");
        });

        modelBuilder.Entity<DeviceUpdateResult>(entity =>
        {
            entity.ToTable("device_update_results");
            entity.HasKey(x => x.Id);
            // Indexed by device, so the results of one device can be found without scanning the
            // table.
            entity.HasIndex(x => x.DeviceId);
        });

        modelBuilder.Entity<DeviceInfo>(entity =>
        {
            entity.ToTable("device_infos");
            // Keyed by DeviceId, so each device has at most one information row.
            entity.HasKey(x => x.DeviceId);
        });
    }
}
