/*
 * Fills a StandardProduct from a product DTO and its property DTOs, sorting each property into the
 * power, io, mcu or ID group by its GroupName. The CPU and SSD variants build on this same
 * routing.
 */
using Prireto.Evnolia.DataAccess.Domain.Asset;
using Prireto.Evnolia.Services.API.Domain.Asset;

namespace Prireto.Evnolia.Services.API.Services.Extensions;

public static class StandardProductExtensions
{
    /// <summary>
    /// Group names match case-insensitively. The result reports whether any group took the
    /// property, and the CPU variant relies on false to try its own groups. A null GroupName throws
    /// at the first Equals call.
    /// </summary>
    public static bool AddPropertyToGroup(this StandardProduct thisItem, ProductProperty property)
    {
        var propertyGroup = property.GroupName;
        if (propertyGroup.Equals("power", StringComparison.InvariantCultureIgnoreCase))
        {
            thisItem.Power.Properties.Add(property);
            return true;
        }

        if (propertyGroup.Equals("io", StringComparison.InvariantCultureIgnoreCase))
        {
            thisItem.Io.Properties.Add(property);
            return true;
        }

        if (propertyGroup.Equals("mcu", StringComparison.InvariantCultureIgnoreCase))
        {
            thisItem.Mcu.Properties.Add(property);
            return true;
        }

        if (propertyGroup.Equals("ID", StringComparison.InvariantCultureIgnoreCase))
        {
            thisItem.Id.Properties.Add(property);
            return true;
        }

        return false;
    }

    public static void UpdateCommonProduct(this StandardProduct thisItem, ProductDto productDto)
    {
        thisItem.UpdateFrom(productDto.ProductType);
        thisItem.ProductId = productDto.Id;
        thisItem.ProductTypeId = productDto.ProductTypeId;
    }

    public static void UpdateStandardProductList<T>(this StandardProduct thisItem, ProductDto productDto,
        IList<T> propertyDtos) where T : ProductPropertyBaseDto
    {
        thisItem.UpdateCommonProduct(productDto);
        foreach (var item in propertyDtos)
        {
            var property = new ProductProperty();
            property.UpdateFrom(item);
            // The result is ignored, so a property with any other group name is dropped.
            thisItem.AddPropertyToGroup(property);
        }
    }
}
