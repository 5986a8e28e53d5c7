// Stand-in for the maker's library Prireto.Onboarding (not served by any registry): a vehicle group as stored.
namespace Prireto.Onboarding.DataAccess.Domain;

public class VehicleGroupDto
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }

    /// <summary>Marks the timestamps as UTC, as PostgreSQL's timestamptz wants them.</summary>
    public void SetKindUtc()
    {
        CreatedAt = DateTime.SpecifyKind(CreatedAt, DateTimeKind.Utc);
        UpdatedAt = DateTime.SpecifyKind(UpdatedAt, DateTimeKind.Utc);
    }
}
