/*
 * An asset type whose FleetIds is a comma-separated list; when both MinVehicleNo and MaxVehicleNo
 * are set, AssetTypeMatcher matches by that number range instead.
 */
namespace Prireto.Evnolia.DataAccess.Domain.Asset;

public class AssetTypeDto
{
    public int Id { get; set; }
    public string Class { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public string? ShortName { get; set; }
    public string? Concession { get; set; }
    public int ConfigId { get; set; }
    public string? FleetIds { get; set; }
    public int? MinVehicleNo { get; set; }
    public int? MaxVehicleNo { get; set; }
}
