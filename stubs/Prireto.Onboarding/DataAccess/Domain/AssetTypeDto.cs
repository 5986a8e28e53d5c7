// Stand-in for the maker's library Prireto.Onboarding (not served by any registry): an asset type (a vehicle model of a concession) as stored.
namespace Prireto.Onboarding.DataAccess.Domain;

public class AssetTypeDto
{
    public int Id { get; set; }
    public string Class { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public string Brand { get; set; } = string.Empty;
    public string BrandType { get; set; } = string.Empty;
    public string ServiceType1 { get; set; } = string.Empty;
    public string ServiceType2 { get; set; } = string.Empty;
    public string Concession { get; set; } = string.Empty;
    public int? BuiltYear { get; set; }
    public string FleetIds { get; set; } = string.Empty;
    public string ShortName { get; set; } = string.Empty;
    public int OverallQuantity { get; set; }
    public string ProjectNo { get; set; } = string.Empty;
    public int? MinVehicleNo { get; set; }
    public int? MaxVehicleNo { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }

    /// <summary>Marks the timestamps as UTC, as PostgreSQL's timestamptz wants them.</summary>
    public void SetKindUtc()
    {
        CreatedAt = DateTime.SpecifyKind(CreatedAt, DateTimeKind.Utc);
        UpdatedAt = DateTime.SpecifyKind(UpdatedAt, DateTimeKind.Utc);
    }
}
