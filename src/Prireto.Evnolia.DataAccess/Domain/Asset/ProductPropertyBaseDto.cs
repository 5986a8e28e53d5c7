/*
 * Property values of products; the seven subclasses add nothing and exist so that each product
 * kind maps to its own table.
 */
namespace Prireto.Evnolia.DataAccess.Domain.Asset;

/// <summary>The value of a product type property for a product of a vehicle.</summary>
public abstract class ProductPropertyBaseDto
{
    public int Id { get; set; }
    /// <summary>
    /// VehicleId, ProductTypeId and Module together point at the owning product, so they must match
    /// that product's own three values.
    /// </summary>
    public string VehicleId { get; set; } = string.Empty;
    public int ProductTypeId { get; set; }
    public string Module { get; set; } = string.Empty;
    public int ProductTypePropertyId { get; set; }
    public ProductTypePropertyDto ProductTypeProperty { get; set; } = null!;
    public string? Value { get; set; }
}

public class CpuPropertyDto : ProductPropertyBaseDto;

public class PoePropertyDto : ProductPropertyBaseDto;

public class SysPropertyDto : ProductPropertyBaseDto;

public class VcgPropertyDto : ProductPropertyBaseDto;

public class CamPropertyDto : ProductPropertyBaseDto;

public class DemPropertyDto : ProductPropertyBaseDto;

public class DpmPropertyDto : ProductPropertyBaseDto;
