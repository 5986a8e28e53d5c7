/*
 * Request, response and filter shapes for asset types; the request and the response carry the same
 * fields as text, and the response adds a numeric Id.
 */
namespace Prireto.Evnolia.Services.API.Domain.Onboarding.AssetType;

/// <summary>An asset type as entered (API or Excel row); numbers are still text.</summary>
public record AssetTypeRequest(
    string Class,
    string Type,
    string? Brand,
    string? BrandType,
    string? ServiceType1,
    string? ServiceType2,
    string? Concession,
    string? BuiltYear,
    string? FleetIds,
    string? ShortName,
    string OverallQuantity,
    string? ProjectNo,
    string? MinVehicleNo,
    string? MaxVehicleNo);

/// <summary>
/// Numbers such as BuiltYear and OverallQuantity stay strings here as well, matching the request.
/// </summary>
public record AssetTypeResponse(
    int Id,
    string Class,
    string Type,
    string? Brand,
    string? BrandType,
    string? ServiceType1,
    string? ServiceType2,
    string? Concession,
    string? BuiltYear,
    string? FleetIds,
    string? ShortName,
    string OverallQuantity,
    string? ProjectNo,
    string? MinVehicleNo,
    string? MaxVehicleNo);

/// <summary>
/// Every filter member is nullable, so each criterion can be left out.
/// </summary>
public class AssetTypeFilterRequest
{
    public string? Name { get; set; }
    public string? Concession { get; set; }
    public string? Class { get; set; }
    public string? Type { get; set; }
    public string? VehicleNumber { get; set; }
}
