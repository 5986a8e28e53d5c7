namespace Prireto.Evnolia.Services.API.Domain.Asset;

public class ProductProperty
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public string GroupName { get; set; } = string.Empty;
    public string Value { get; set; } = string.Empty;
}

/// <summary>The properties of a product in one group (power, io, mcu, cpu, ...).</summary>
public class ProductPropertyGroup
{
    public IList<ProductProperty> Properties { get; set; } = [];
}
