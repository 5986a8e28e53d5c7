/*
 * Product types with their property definitions, and the categories they belong to.
 */
namespace Prireto.Evnolia.DataAccess.Domain.Asset;

public class ProductTypeDto
{
    public int Id { get; set; }
    public int ProductNo { get; set; }
    public string? ProductNoManufacturer { get; set; }
    public string Alias { get; set; } = string.Empty;
    public string Code { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string? DisplayCategory { get; set; }
    public double? Weight { get; set; }
    public string? ImageUrl { get; set; }
    public string? Remark { get; set; }
    /// <summary>
    /// Refers to a ProductCategoryDto, but no navigation property leads to it, so the category has
    /// to be queried separately.
    /// </summary>
    public int CategoryId { get; set; }
    /// <summary>
    /// The property definitions of this type; deleting the type deletes them too.
    /// </summary>
    public List<ProductTypePropertyDto> Properties { get; set; } = [];
}

public class ProductTypePropertyDto
{
    public int Id { get; set; }
    public int ProductTypeId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public string GroupName { get; set; } = string.Empty;
    public string? MappedPropertyName1 { get; set; }
    public string? MappedPropertyName2 { get; set; }
}

public class ProductCategoryDto
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
}
