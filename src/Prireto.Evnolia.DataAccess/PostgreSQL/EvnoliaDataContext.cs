/*
 * Maps proof-of-play records into the evnolia schema through the shared base, which sets the
 * default schema, calls ConfigureEntities and then renames the columns to snake_case.
 */
using Microsoft.EntityFrameworkCore;
using Prireto.Evnolia.DataAccess.Domain.Analytic;

namespace Prireto.Evnolia.DataAccess.PostgreSQL;

/// <summary>The evnolia schema: the proofs of play of the campaigns shown on the vehicles' displays.</summary>
public class EvnoliaDataContext : EvnoliaDbContextBase
{
    public const string Schema = "evnolia";

    public EvnoliaDataContext(DbContextOptions<EvnoliaDataContext> options) : base(options)
    {
    }

    public DbSet<ProofOfPlayDto> ProofOfPlays => Set<ProofOfPlayDto>();

    protected override string SchemaName => Schema;

    protected override void ConfigureEntities(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<ProofOfPlayDto>(entity =>
        {
            entity.ToTable("proof_of_plays");
            entity.HasKey(x => x.Id);
            // The database never generates the Id, so each record must carry its Id before it is
            // added.
            entity.Property(x => x.Id).ValueGeneratedNever();
            // Both indexes lead with one id and then StartTime, which serves reads of one campaign
            // or one vehicle over a time range.
            entity.HasIndex(x => new { x.CampaignId, x.StartTime });
            entity.HasIndex(x => new { x.VehicleId, x.StartTime });
        });
    }
}
