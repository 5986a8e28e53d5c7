/*
 * Maps media, media properties, their object mappings and lexicon maps into the public schema; the
 * base sets the default schema, calls ConfigureEntities and then applies snake_case columns. A
 * media property points at up to two media (icon and image), and an object mapping points at one
 * media property, so deletes flow along those links as configured below.
 */
using Microsoft.EntityFrameworkCore;
using Prireto.Evnolia.DataAccess.Domain.Public;
using Prireto.Evnolia.Domain.Public;

namespace Prireto.Evnolia.DataAccess.PostgreSQL;

/// <summary>The public schema: media, media properties, their mappings to objects (stops), lexicon maps.</summary>
public class EvnoliaPublicDataContext : EvnoliaDbContextBase
{
    public const string Schema = "public";

    public EvnoliaPublicDataContext(DbContextOptions<EvnoliaPublicDataContext> options) : base(options)
    {
    }

    public DbSet<Media> Media => Set<Media>();
    public DbSet<MediaProperty> MediaProperties => Set<MediaProperty>();
    public DbSet<MediaObjectMapping> MediaObjectMappings => Set<MediaObjectMapping>();
    public DbSet<LexiconMap> LexiconMaps => Set<LexiconMap>();

    protected override string SchemaName => Schema;

    protected override void ConfigureEntities(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<Media>(entity =>
        {
            entity.ToTable("media");
            entity.HasKey(x => x.Id);
        });

        modelBuilder.Entity<MediaProperty>(entity =>
        {
            entity.ToTable("media_properties");
            entity.HasKey(x => x.Id);
            // Deleting a media item sets IconMediaId to null on the properties that use it and
            // keeps them. WithMany() with no argument gives Media no collection back to its
            // properties.
            entity.HasOne(x => x.IconMedia)
                .WithMany()
                .HasForeignKey(x => x.IconMediaId)
                .OnDelete(DeleteBehavior.SetNull);
            entity.HasOne(x => x.ImageMedia)
                .WithMany()
                .HasForeignKey(x => x.ImageMediaId)
                .OnDelete(DeleteBehavior.SetNull);
        });

        modelBuilder.Entity<MediaObjectMapping>(entity =>
        {
            entity.ToTable("media_object_mappings");
            entity.HasKey(x => x.Id);
            // Deleting a media property deletes its object mappings along with it.
            entity.HasOne(x => x.MediaProperty)
                .WithMany()
                .HasForeignKey(x => x.MediaPropertyId)
                .OnDelete(DeleteBehavior.Cascade);
            // Reads of the mappings of one entity filter by type and id together.
            entity.HasIndex(x => new { x.EntityType, x.EntityId });
        });

        modelBuilder.Entity<LexiconMap>(entity =>
        {
            entity.ToTable("lexicon_maps");
            entity.HasKey(x => x.Id);
            entity.HasIndex(x => x.Type);
        });
    }
}
