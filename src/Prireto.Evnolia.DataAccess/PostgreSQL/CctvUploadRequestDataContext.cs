using Microsoft.EntityFrameworkCore;
using Prireto.Evnolia.DataAccess.PostgreSQL.AppCode;
using Prireto.Evnolia.Domain.Cctv;

namespace Prireto.Evnolia.DataAccess.PostgreSQL;

/// <summary>The cctv schema: the requests to copy recordings or snapshots from a vehicle's CCTV.</summary>
public class CctvUploadRequestDataContext : EvnoliaDbContextBase
{
    public const string Schema = "cctv";

    /// <summary>The shadow column of a request that holds when it was stored.</summary>
    public const string CreatedAt = "CreatedAt";

    public CctvUploadRequestDataContext(DbContextOptions<CctvUploadRequestDataContext> options) : base(options)
    {
    }

    public DbSet<CctvUploadRequest> CctvUploadRequests => Set<CctvUploadRequest>();

    protected override string SchemaName => Schema;

    protected override void ConfigureEntities(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<CctvUploadRequest>(entity =>
        {
            entity.ToTable("cctv_upload_requests");
            entity.HasKey(x => x.RequestId);
            entity.Property(x => x.RequestId).ValueGeneratedNever();
            entity.Property(x => x.UploadType).HasConversion<string>();
            entity.Property(x => x.FileList).HasJsonDictionaryConversion();
            entity.Property<DateTime>(CreatedAt).HasDefaultValueSql("now()");
            entity.HasIndex(x => x.VehicleId);
        });
    }
}
