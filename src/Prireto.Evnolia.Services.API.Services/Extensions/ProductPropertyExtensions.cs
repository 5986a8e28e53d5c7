/*
 * Fills a ProductProperty from a property DTO, taking name, label and group from its product type
 * property, and id and value from the DTO; the group routing elsewhere reads GroupName.
 */
using Prireto.Common.Core.Extensions;
using Prireto.Evnolia.DataAccess.Domain.Asset;
using Prireto.Evnolia.Services.API.Domain.Asset;

namespace Prireto.Evnolia.Services.API.Services.Extensions;

public static class ProductPropertyExtensions
{
    public static void UpdateFrom(this ProductProperty thisItem, ProductPropertyBaseDto dto)
    {
        thisItem.Name = dto.ProductTypeProperty.Name;
        thisItem.Label = dto.ProductTypeProperty.Label;
        thisItem.GroupName = dto.ProductTypeProperty.GroupName;
        thisItem.Id = dto.Id;
        thisItem.Value = dto.Value.OrEmpty();
    }
}
