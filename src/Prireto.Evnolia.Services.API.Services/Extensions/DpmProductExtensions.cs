/*
 * Copies a product DTO's id, type id and DPM properties onto a DPM product.
 */
using Prireto.Evnolia.DataAccess.Domain.Asset;
using Prireto.Evnolia.Services.API.Domain.Asset;

namespace Prireto.Evnolia.Services.API.Services.Extensions;

public static class DpmProductExtensions
{
    public static void AddDpmProperties(this DpmProduct thisItem, ProductDto product)
    {
        thisItem.ProductId = product.Id;
        thisItem.ProductTypeId = product.ProductTypeId;
        // Properties are appended rather than replaced, so calling this twice on one product
        // doubles them.
        foreach (var item in product.DpmProperties)
        {
            var property = new ProductProperty();
            property.UpdateFrom(item);
            thisItem.Properties.Add(property);
        }
    }
}
