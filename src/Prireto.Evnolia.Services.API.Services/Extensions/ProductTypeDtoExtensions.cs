/*
 * Copies the scalar fields of one product type DTO onto another.
 */
using Prireto.Evnolia.DataAccess.Domain.Asset;

namespace Prireto.Evnolia.Services.API.Services.Extensions;

public static class ProductTypeDtoExtensions
{
    /// <summary>Takes the values of <paramref name="source"/>; the stored product type keeps its properties.</summary>
    public static void UpdateFromSource(this ProductTypeDto thisItem, ProductTypeDto source)
    {
        // The id is copied too, so afterwards the target carries the source's id, not its own.
        thisItem.Id = source.Id;
        thisItem.ProductNo = source.ProductNo;
        thisItem.ProductNoManufacturer = source.ProductNoManufacturer;
        thisItem.Alias = source.Alias;
        thisItem.Code = source.Code;
        thisItem.Description = source.Description;
        thisItem.DisplayCategory = source.DisplayCategory;
        thisItem.Weight = source.Weight;
        thisItem.ImageUrl = source.ImageUrl;
        thisItem.Remark = source.Remark;
        thisItem.CategoryId = source.CategoryId;
    }
}
