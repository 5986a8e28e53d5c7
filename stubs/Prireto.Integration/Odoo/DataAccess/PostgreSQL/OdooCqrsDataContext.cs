// Stand-in for the maker's library Prireto.Integration.Odoo (not served by any registry): the EF Core context of the odoo_cqrs schema.
using Microsoft.EntityFrameworkCore;

namespace Prireto.Integration.Odoo.DataAccess.PostgreSQL;

/// <summary>The <c>odoo_cqrs</c> schema (Schema/odoo_cqrs.sql): the vehicles read from Odoo, each kept whole as JSON.</summary>
public class OdooCqrsDataContext : DbContext
{
    public OdooCqrsDataContext(DbContextOptions<OdooCqrsDataContext> options) : base(options)
    {
    }

    public DbSet<OdooVehicleRecord> Vehicles => Set<OdooVehicleRecord>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<OdooVehicleRecord>(entity =>
        {
            entity.ToTable("vehicles", "odoo_cqrs");
            entity.HasKey(x => x.Id);
            entity.Property(x => x.Id).HasColumnName("id");
            entity.Property(x => x.OperatorKey).HasColumnName("operator_key");
            entity.Property(x => x.Name).HasColumnName("name");
            entity.Property(x => x.Vehicle).HasColumnName("vehicle").HasColumnType("jsonb");
        });
    }
}

/// <summary>A row of <c>odoo_cqrs.vehicles</c>: the Odoo vehicle as JSON, with the columns it is looked up by.</summary>
public class OdooVehicleRecord
{
    public string Id { get; set; } = string.Empty;
    public string OperatorKey { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Vehicle { get; set; } = string.Empty;
}
