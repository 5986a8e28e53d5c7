/*
 * ProductType is a stored product type. ProductTypeModel is the API input, with no Id, an enum
 * DisplayCategory instead of a string, and an uploaded image file instead of ImageUrl.
 */
using Microsoft.AspNetCore.Http;
using Prireto.Evnolia.Domain.Enumerations;

namespace Prireto.Evnolia.Services.API.Domain.Asset;

public class ProductType
{
    public int Id { get; set; }
    public int ProductNo { get; set; }
    public string? ProductNoManufacturer { get; set; }
    public string Alias { get; set; } = string.Empty;
    public string Code { get; set; } = string.Empty;
    public string? Description { get; set; }
    /// <summary>
    /// This is a nullable string here, while the model uses ProductDisplayCategory.
    /// </summary>
    public string? DisplayCategory { get; set; }
    /// <summary>
    /// Weight is a nullable double in both classes.
    /// </summary>
    public double? Weight { get; set; }
    public string? ImageUrl { get; set; }
    public string? Remark { get; set; }
}

/// <summary>A product type as created or updated through the API, with its image.</summary>
public class ProductTypeModel
{
    public int ProductNo { get; set; }
    public string? ProductNoManufacturer { get; set; }
    public string Alias { get; set; } = string.Empty;
    public string Code { get; set; } = string.Empty;
    public string? Description { get; set; }
    public ProductDisplayCategory DisplayCategory { get; set; }
    public double? Weight { get; set; }
    public string? Remark { get; set; }
    /// <summary>
    /// The image is optional, so an input can come without one.
    /// </summary>
    public IFormFile? Image { get; set; }
}
