/*
 * Copies a product DTO's id, type id and DEM properties onto a DEM product.
 */
using Prireto.Evnolia.DataAccess.Domain.Asset;
using Prireto.Evnolia.Services.API.Domain.Asset;

namespace Prireto.Evnolia.Services.API.Services.Extensions;

public static class DemProductExtensions
{
    public static void AddDemProperties(this DemProduct thisItem, ProductDto product)
    {
        thisItem.ProductId = product.Id;
        thisItem.ProductTypeId = product.ProductTypeId;
        // Properties are appended rather than replaced, so calling this twice on one product
        // doubles them.
        foreach (var item in product.DemProperties)
        {
            var property = new ProductProperty();
            property.UpdateFrom(item);
            thisItem.Properties.Add(property);
        }
    }
}
