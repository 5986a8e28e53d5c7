using Microsoft.EntityFrameworkCore;
using Prireto.Evnolia.Domain.Config;

namespace Prireto.Evnolia.DataAccess.PostgreSQL;

/// <summary>The device_config schema: the device update plans.</summary>
public class DeviceConfigDataContext : EvnoliaDbContextBase
{
    public const string Schema = "device_config";

    /// <summary>The shadow columns of a device update plan.</summary>
    public const string PlanId = "Id";
    public const string PlanName = "Name";
    public const string PlanCreatedAt = "CreatedAt";

    public DeviceConfigDataContext(DbContextOptions<DeviceConfigDataContext> options) : base(options)
    {
    }

    public DbSet<DeviceUpdatePlan> DeviceUpdatePlans => Set<DeviceUpdatePlan>();

    protected override string SchemaName => Schema;

    protected override void ConfigureEntities(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<DeviceUpdatePlan>(entity =>
        {
            entity.ToTable("device_update_plans");
            entity.Property<long>(PlanId);
            entity.HasKey(PlanId);
            entity.Property<string?>(PlanName);
            entity.Property<DateTime>(PlanCreatedAt).HasDefaultValueSql("now()");
        });
    }
}
