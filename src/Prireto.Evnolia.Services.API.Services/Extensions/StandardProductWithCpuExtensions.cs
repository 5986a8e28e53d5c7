/*
 * Adds a cpu group to the standard property routing and fills a CPU-equipped product from a
 * product DTO and its property DTOs, reusing the shared product update.
 */
using Prireto.Evnolia.DataAccess.Domain.Asset;
using Prireto.Evnolia.Services.API.Domain.Asset;

namespace Prireto.Evnolia.Services.API.Services.Extensions;

public static class StandardProductWithCpuExtensions
{
    public static bool AddCpuPropertyToGroup(this StandardProductWithCpu thisItem, ProductProperty property)
    {
        // The standard groups get the property first; only one that none of them take is compared
        // with "cpu", case-insensitively.
        var result = thisItem.AddPropertyToGroup(property);
        if (result)
        {
            return true;
        }

        var propertyGroup = property.GroupName;
        if (propertyGroup.Equals("cpu", StringComparison.InvariantCultureIgnoreCase))
        {
            thisItem.Cpu.Properties.Add(property);
            return true;
        }

        return false;
    }

    public static void UpdateStandardProductWithCpuList<T>(this StandardProductWithCpu thisItem, ProductDto productDto,
        IList<T> propertyDtos) where T : ProductPropertyBaseDto
    {
        thisItem.UpdateCommonProduct(productDto);
        foreach (var item in propertyDtos)
        {
            var property = new ProductProperty();
            property.UpdateFrom(item);
            // Properties that match no group are discarded.
            thisItem.AddCpuPropertyToGroup(property);
        }
    }
}
