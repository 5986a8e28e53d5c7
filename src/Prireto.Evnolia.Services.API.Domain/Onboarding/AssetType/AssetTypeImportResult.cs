/*
 * Outcome of an asset type import: an overall validity flag and one row for each input line,
 * holding its parsed values and its error messages.
 */
namespace Prireto.Evnolia.Services.API.Domain.Onboarding.AssetType;

public class AssetTypeImportResult
{
    public bool IsValid { get; set; }
    public List<AssetTypeImportRowResult> Rows { get; set; } = [];
}

/// <summary>A row of an imported Excel file with its validation errors.</summary>
public class AssetTypeImportRowResult
{
    public int RowNumber { get; set; }
    public string? Class { get; set; }
    public string? Type { get; set; }
    public string? Brand { get; set; }
    public string? BrandType { get; set; }
    public string? ServiceType1 { get; set; }
    public string? ServiceType2 { get; set; }
    public string? Concession { get; set; }
    public int? BuiltYear { get; set; }
    public string? FleetIds { get; set; }
    public string? ShortName { get; set; }
    /// <summary>
    /// Unlike the other numbers, OverallQuantity is a non-null int, so a missing value reads as 0.
    /// </summary>
    public int OverallQuantity { get; set; }
    public string? ProjectNo { get; set; }
    public int? MinVehicleNo { get; set; }
    public int? MaxVehicleNo { get; set; }
    /// <summary>
    /// An empty list means no errors were recorded for the row.
    /// </summary>
    public IList<string> Errors { get; set; } = [];
}
