/*
 * Plain data holders for a TFT monitor position and for two product shapes that share the same
 * members: a name, a product id, a product type id and a property list.
 */
namespace Prireto.Evnolia.Services.API.Domain.Asset;

/// <summary>A TFT monitor position with its DEM and DPM products.</summary>
public class TftContainer
{
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Typed as object, so the list can hold any product shape; readers must check the runtime type
    /// of each item.
    /// </summary>
    public IList<object> Items { get; set; } = [];
}

public class DemProduct
{
    public string Name { get; set; } = string.Empty;
    public int ProductId { get; set; }
    public int ProductTypeId { get; set; }
    public IList<ProductProperty> Properties { get; set; } = [];
}

public class DpmProduct
{
    public string Name { get; set; } = string.Empty;
    public int ProductId { get; set; }
    public int ProductTypeId { get; set; }
    public IList<ProductProperty> Properties { get; set; } = [];
}
