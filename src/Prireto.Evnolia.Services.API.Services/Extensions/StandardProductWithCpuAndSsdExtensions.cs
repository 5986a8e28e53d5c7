/*
 * Extends the property routing for products that also have CPU and SSD groups, and fills such a
 * product from a product DTO and its property DTOs.
 */
using Prireto.Evnolia.DataAccess.Domain.Asset;
using Prireto.Evnolia.Services.API.Domain.Asset;

namespace Prireto.Evnolia.Services.API.Services.Extensions;

public static class StandardProductWithCpuAndSsdExtensions
{
    public static bool AddSsdPropertyToGroup(this StandardProductWithCpuAndSsd thisItem, ProductProperty property)
    {
        // The CPU routing runs first and itself tries the standard groups first. A property
        // therefore lands in power, io, mcu, ID or cpu before ssd is ever considered.
        var result = thisItem.AddCpuPropertyToGroup(property);
        if (result)
        {
            return true;
        }

        var propertyGroup = property.GroupName;
        if (propertyGroup.Equals("ssd", StringComparison.InvariantCultureIgnoreCase))
        {
            thisItem.Ssd.Properties.Add(property);
            return true;
        }

        if (propertyGroup.Equals("ID", StringComparison.InvariantCultureIgnoreCase))
        {
            thisItem.Id.Properties.Add(property);
            return true;
        }

        return false;
    }

    public static void UpdateStandardProductWithCpuAndSsdList<T>(this StandardProductWithCpuAndSsd thisItem,
        ProductDto productDto,
        IList<T> propertyDtos) where T : ProductPropertyBaseDto
    {
        thisItem.UpdateCommonProduct(productDto);
        foreach (var item in propertyDtos)
        {
            var property = new ProductProperty();
            property.UpdateFrom(item);
            // Properties that match no group are dropped, because the result is ignored.
            thisItem.AddSsdPropertyToGroup(property);
        }
    }
}
