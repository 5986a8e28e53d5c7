/*
 * Maps campaigns and activity log entries into the portal schema. The shared base sets the default
 * schema, calls ConfigureEntities, renames the columns to snake_case and converts DateTimes to
 * UTC.
 */
using Microsoft.EntityFrameworkCore;
using Prireto.Evnolia.DataAccess.Domain.Campaign;
using Prireto.Evnolia.Domain.Portal;

namespace Prireto.Evnolia.DataAccess.PostgreSQL;

/// <summary>The portal schema: campaigns and the activity log.</summary>
public class EvnoliaPortalDataContext : EvnoliaDbContextBase
{
    public const string Schema = "portal";

    public EvnoliaPortalDataContext(DbContextOptions<EvnoliaPortalDataContext> options) : base(options)
    {
    }

    public DbSet<CampaignDto> Campaigns => Set<CampaignDto>();
    public DbSet<ActivityLog> ActivityLogs => Set<ActivityLog>();

    protected override string SchemaName => Schema;

    protected override void ConfigureEntities(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<CampaignDto>(entity =>
        {
            entity.ToTable("campaigns");
            entity.HasKey(x => x.Id);
            // Campaign ids come from the caller and are never generated on insert.
            entity.Property(x => x.Id).ValueGeneratedNever();
        });

        modelBuilder.Entity<ActivityLog>(entity =>
        {
            entity.ToTable("activity_log");
            // The log entry has no id of its own: the table numbers its rows.
            entity.Property<long>("Id");
            entity.HasKey("Id");
            // Properties is stored in a PostgreSQL jsonb column rather than as plain text.
            entity.Property(x => x.Properties).HasColumnType("jsonb");
            // The index is on subject type, then creation time, which serves reads of one subject
            // type over a time range.
            entity.HasIndex(x => new { x.SubjectType, x.CreatedAt });
        });
    }
}
