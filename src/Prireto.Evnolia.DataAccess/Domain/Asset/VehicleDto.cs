/*
 * A vehicle with its asset type and products, keyed by a string Id that the caller supplies.
 */
namespace Prireto.Evnolia.DataAccess.Domain.Asset;

public class VehicleDto
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? LicensePlate { get; set; }
    /// <summary>
    /// The model refuses to delete an asset type that a vehicle still points at.
    /// </summary>
    public int AssetTypeId { get; set; }
    public AssetTypeDto? AssetType { get; set; }
    public DateTime? CommissionDate { get; set; }
    public string? Depo { get; set; }
    public string? Status { get; set; }
    public string? ValidatorOk { get; set; }
    public string? ValidatorNok { get; set; }
    public string? R5IpAddress { get; set; }
    public string? R5PackageVersion { get; set; }
    public string? R1IpAddress { get; set; }
    public string? R1PackageVersion { get; set; }
    public DateTime? LastVcg1Online { get; set; }
    public DateTime? LastVcg2Online { get; set; }
    public DateTime? LastVcg1Offline { get; set; }
    public DateTime? LastVcg2Offline { get; set; }
    /// <summary>
    /// Clone copies only this reference, so a clone and the original share the same product list
    /// and its items.
    /// </summary>
    public List<ProductDto> Products { get; set; } = [];

    /// <summary>A shallow copy, to change and save without touching the cached vehicle.</summary>
    public VehicleDto Clone() => (VehicleDto)MemberwiseClone();
}
