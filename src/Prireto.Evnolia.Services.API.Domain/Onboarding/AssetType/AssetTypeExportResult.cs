/*
 * A flat export row for an asset type; every field is text, numbers included, and only Id is
 * non-null, so the row can be written out directly as strings.
 */
namespace Prireto.Evnolia.Services.API.Domain.Onboarding.AssetType;

/// <summary>An asset type as a row of the Excel export.</summary>
public class AssetTypeExportResult
{
    public string Id { get; set; } = string.Empty;
    public string? Class { get; set; }
    public string? Type { get; set; }
    public string? Brand { get; set; }
    public string? BrandType { get; set; }
    public string? ServiceType1 { get; set; }
    public string? ServiceType2 { get; set; }
    public string? Concession { get; set; }
    public string? BuiltYear { get; set; }
    public string? FleetIds { get; set; }
    public string? ShortName { get; set; }
    public string? OverallQuantity { get; set; }
    public string? ProjectNo { get; set; }
    public string? MinVehicleNo { get; set; }
    public string? MaxVehicleNo { get; set; }
}
