namespace Prireto.Evnolia.Services.API.Domain.Asset;

/// <summary>A product shown by category and module, with its properties by group name.</summary>
public class ProductBase
{
    public string ProductName { get; set; } = string.Empty;
    public string? Description { get; set; }
    public IDictionary<string, IList<ProductProperty>> productProperties { get; set; } = new Dictionary<string, IList<ProductProperty>>();
}

public class TftProduct : ProductBase
{
    public int ProductId { get; set; }
    public int ProductTypeId { get; set; }
}

public class RackProduct : ProductBase
{
    public string? IPAddress { get; set; }
    public string? PackageVersion { get; set; }
}
