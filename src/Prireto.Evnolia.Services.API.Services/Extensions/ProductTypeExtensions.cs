/*
 * Maps product types between the stored entity, the DTO and the input model. The DTO and model
 * updates copy fields onto an existing ProductType. ToDto builds a DTO whose CategoryId is worked
 * out from keywords in DisplayCategory and then looked up by name in a category list the caller
 * supplies.
 */
using Prireto.Common.Core.Extensions;
using Prireto.Evnolia.DataAccess.Domain.Asset;
using Prireto.Evnolia.Services.API.Domain.Asset;

namespace Prireto.Evnolia.Services.API.Services.Extensions;

public static class ProductTypeExtensions
{
    public static void UpdateFrom(this ProductType thisItem, ProductTypeDto dto)
    {
        thisItem.Id = dto.Id;
        thisItem.ProductNo = dto.ProductNo;
        thisItem.ProductNoManufacturer = dto.ProductNoManufacturer;
        thisItem.Alias = dto.Alias;
        thisItem.Code = dto.Code;
        thisItem.Description = dto.Description;
        thisItem.DisplayCategory = dto.DisplayCategory;
        thisItem.Weight = dto.Weight;
        thisItem.ImageUrl = dto.ImageUrl;
        thisItem.Remark = dto.Remark;
    }

    /// <summary>
    /// Leaves Id and ImageUrl untouched and stores the model's DisplayCategory as its description
    /// string, which is the text ToDto later scans for keywords.
    /// </summary>
    public static void UpdateFrom(this ProductType thisItem, ProductTypeModel model)
    {
        thisItem.ProductNo = model.ProductNo;
        thisItem.ProductNoManufacturer = model.ProductNoManufacturer;
        thisItem.Alias = model.Alias;
        thisItem.Code = model.Code;
        thisItem.Description = model.Description;
        thisItem.DisplayCategory = model.DisplayCategory.ToDescriptionString();
        thisItem.Weight = model.Weight;
        thisItem.Remark = model.Remark;
    }

    public static void UpdateFrom(this ProductType thisItem, ProductTypeModel model, int id)
    {
        // The id is set before the copy, because the model update itself never writes Id.
        thisItem.Id = id;
        thisItem.UpdateFrom(model);
    }

    public static ProductTypeDto ToDto(this ProductType thisItem, IList<ProductCategoryDto> categoryDtos)
    {
        // A null or empty DisplayCategory keeps CategoryId at 0 and never touches the category
        // list.
        var categoryId = 0;
        if (!string.IsNullOrEmpty(thisItem.DisplayCategory))
        {
            var monitorStrings = new[]
            {
                "dem",
                "dpm"
            };

            var routerStrings = new[] { "mnpx", "antenna" };

            // Checks run in a fixed order and the first hit wins: "dem" or "dpm" gives the
            // category named exactly "monitors", then "cable", then "mnpx" or "antenna" (both map
            // to the category whose name contains "mnpx"), then "camera", and anything else gets
            // the one named exactly "unknown". A DisplayCategory of "DPM cable" therefore lands
            // under monitors. Each lookup uses First, so a list lacking the matching category
            // throws InvalidOperationException.
            categoryId = monitorStrings.Any(item =>
                thisItem.DisplayCategory.Contains(item, StringComparison.InvariantCultureIgnoreCase))
                ? categoryDtos.First(item => item.Name.Equals("monitors", StringComparison.InvariantCultureIgnoreCase))
                    .Id
                : thisItem.DisplayCategory.Contains("cable", StringComparison.InvariantCultureIgnoreCase)
                    ? categoryDtos.First(item =>
                            item.Name.Contains("cable", StringComparison.InvariantCultureIgnoreCase))
                        .Id
                    : routerStrings.Any(item =>
                        thisItem.DisplayCategory.Contains(item, StringComparison.InvariantCultureIgnoreCase))
                        ? categoryDtos
                            .First(item => item.Name.Contains("mnpx", StringComparison.InvariantCultureIgnoreCase))
                            .Id
                        : thisItem.DisplayCategory.Contains("camera",
                            StringComparison.InvariantCultureIgnoreCase)
                            ? categoryDtos.First(item =>
                                    item.Name.Contains("camera", StringComparison.InvariantCultureIgnoreCase))
                                .Id
                            : categoryDtos.First(x => x.Name.Equals("unknown", StringComparison.InvariantCultureIgnoreCase))
                                .Id;
        }

        var productTypeDto = new ProductTypeDto
        {
            Id = thisItem.Id,
            ProductNo = thisItem.ProductNo,
            ProductNoManufacturer = thisItem.ProductNoManufacturer,
            Alias = thisItem.Alias,
            Code = thisItem.Code,
            Description = thisItem.Description,
            DisplayCategory = thisItem.DisplayCategory,
            Weight = thisItem.Weight,
            ImageUrl = thisItem.ImageUrl,
            Remark = thisItem.Remark,
            CategoryId = categoryId
        };
        return productTypeDto;
    }
}
