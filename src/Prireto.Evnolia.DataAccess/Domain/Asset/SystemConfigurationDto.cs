namespace Prireto.Evnolia.DataAccess.Domain.Asset;

/// <summary>A product type and its quantity in a system configuration.</summary>
public class SystemConfigurationDto
{
    public int Id { get; set; }
    public int ConfigId { get; set; }
    public ProductTypeDto ProductType { get; set; } = null!;
    public int Quantity { get; set; }
}
