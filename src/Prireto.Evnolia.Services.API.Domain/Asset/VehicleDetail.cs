/*
 * A mutable view of one vehicle that pairs onboarding fields with its R1 and R5 addresses, package
 * versions and products grouped in nested dictionaries.
 */
namespace Prireto.Evnolia.Services.API.Domain.Asset;

/// <summary>A vehicle with its onboarding data and its products.</summary>
public class VehicleDetail
{
    public string VehicleNo { get; set; } = string.Empty;
    public int AssetTypeId { get; set; }
    public DateTime? CommissionDate { get; set; }
    public string? Name { get; set; }
    public string? LicensePlate { get; set; }
    public string Depo { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string ValidatorOk { get; set; } = string.Empty;
    public string ValidatorNok { get; set; } = string.Empty;
    public string R5IpAddress { get; set; } = string.Empty;
    public string R5PackageVersion { get; set; } = string.Empty;
    public string R1IpAddress { get; set; } = string.Empty;
    public string R1PackageVersion { get; set; } = string.Empty;
    /// <summary>
    /// Two levels of string keys end in a product list; the whole map is null when no grouping was
    /// set.
    /// </summary>
    public IDictionary<string, IDictionary<string, IList<ProductBase>>>? ProductsbyCategory { get; set; }
    /// <summary>
    /// R5 always starts as a new instance, while R1 stays null until it is assigned, so only R1
    /// needs a null check.
    /// </summary>
    public R5Product R5 { get; set; } = new();
    public R1Product? R1 { get; set; }
}
