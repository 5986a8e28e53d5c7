// Stand-in for the maker's library Prireto.Onboarding (not served by any registry): the EF Core context of the onboarding schema.
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Prireto.Onboarding.DataAccess.Domain;

namespace Prireto.Onboarding.DataAccess.PostgreSQL;

/// <summary>The <c>onboarding</c> schema (Schema/onboarding.sql): asset types and vehicle groups. Columns are the
/// snake_case names of the properties; texts may be null (the API's requests leave the optional ones out).</summary>
public class OnboardingDataContext : DbContext
{
    public OnboardingDataContext(DbContextOptions<OnboardingDataContext> options) : base(options)
    {
    }

    public DbSet<AssetTypeDto> AssetTypes => Set<AssetTypeDto>();
    public DbSet<VehicleGroupDto> VehicleGroups => Set<VehicleGroupDto>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.HasDefaultSchema("onboarding");
        modelBuilder.Entity<AssetTypeDto>().ToTable("asset_types");
        modelBuilder.Entity<VehicleGroupDto>().ToTable("vehicle_groups");
        foreach (var property in modelBuilder.Model.GetEntityTypes().SelectMany(x => x.GetProperties()))
        {
            property.SetColumnName(Regex.Replace(property.Name, "(?<=[a-z0-9])(?=[A-Z])", "_").ToLowerInvariant());
            property.IsNullable |= property.ClrType == typeof(string);
        }
    }
}
