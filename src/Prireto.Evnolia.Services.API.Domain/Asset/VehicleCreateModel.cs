/*
 * Input shapes for creating and updating a vehicle; the update has no VehicleNo, so the number
 * cannot change through it.
 */
namespace Prireto.Evnolia.Services.API.Domain.Asset;

public class VehicleCreateModel
{
    public string VehicleNo { get; set; } = string.Empty;
    public int AssetTypeId { get; set; }
    public string FleetId { get; set; } = string.Empty;
}

public class VehicleUpdateModel
{
    public int AssetTypeId { get; set; }
    public string FleetId { get; set; } = string.Empty;
}
