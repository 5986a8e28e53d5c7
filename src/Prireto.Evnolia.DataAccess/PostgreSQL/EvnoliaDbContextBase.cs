using Microsoft.EntityFrameworkCore;
using Prireto.Evnolia.DataAccess.PostgreSQL.AppCode;

namespace Prireto.Evnolia.DataAccess.PostgreSQL;

/// <summary>
/// The common ground of the Evnolia data contexts: each maps its entities into its own PostgreSQL schema with
/// snake_case columns, and keeps its DateTimes in UTC. The tables themselves come from Schema/evnolia.sql.
/// </summary>
public abstract class EvnoliaDbContextBase : DbContext
{
    protected EvnoliaDbContextBase(DbContextOptions options) : base(options)
    {
    }

    /// <summary>The PostgreSQL schema of the context's tables.</summary>
    protected abstract string SchemaName { get; }

    protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
    {
        configurationBuilder.Properties<DateTime>().HaveConversion<UtcDateTimeConverter>();
        configurationBuilder.Properties<DateTime?>().HaveConversion<UtcDateTimeConverter>();
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.HasDefaultSchema(SchemaName);
        ConfigureEntities(modelBuilder);
        SnakeCaseNaming.ApplyColumnNames(modelBuilder);
    }

    /// <summary>Maps the context's entities: tables, keys, relationships and conversions.</summary>
    protected abstract void ConfigureEntities(ModelBuilder modelBuilder);
}
