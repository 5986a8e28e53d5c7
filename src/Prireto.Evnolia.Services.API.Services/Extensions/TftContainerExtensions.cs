/*
 * Groups display products into TFT containers keyed by the position in their module name. A
 * container is created the first time a position appears, and each product adds one DEM or DPM
 * entry to it.
 */
using Prireto.Common.Core.Extensions;
using Prireto.Evnolia.DataAccess.Domain.Asset;
using Prireto.Evnolia.Services.API.Domain.Asset;

namespace Prireto.Evnolia.Services.API.Services.Extensions;

public static class TftContainerExtensions
{
    public static void UpdateTftProducts(this IList<TftContainer> thisItem, ProductDto product)
    {
        // Takes the part of Module after "-" as the position, so a module ending in "-3" goes to
        // the container named "TFT-3".
        var position = product.Module.StringAfter("-").ToInteger();
        var name = $"TFT-{position}";

        // Names compare exactly and case-sensitively, which keeps one container per position.
        var tft = thisItem.FirstOrDefault(x => x.Name.Equals(name));
        switch (tft)
        {
            case not null:
                tft.AddItems(product);
                break;
            default:
                {
                    var tftContainer = new TftContainer
                    {
                        Name = name
                    };
                    tftContainer.AddItems(product);
                    thisItem.Add(tftContainer);
                    break;
                }
        }
    }

    private static void AddItems(this TftContainer thisItem, ProductDto product)
    {
        // Only an alias of "DEM", in any case, gives a DemProduct; every other alias becomes a DPM
        // entry.
        if (product.ProductType.Alias.Equals("DEM", StringComparison.InvariantCultureIgnoreCase))
        {
            var p = new DemProduct { Name = "DEM" };
            p.AddDemProperties(product);
            thisItem.Items.Add(p);
        }
        else
        {
            var p = new DpmProduct { Name = "DPM" };
            p.AddDpmProperties(product);
            thisItem.Items.Add(p);
        }
    }
}
