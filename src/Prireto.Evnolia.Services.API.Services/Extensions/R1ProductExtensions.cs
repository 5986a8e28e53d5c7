/*
 * Copies product-type data into the R1 and its tag, then has each take its serial number from the
 * same payload, with true passed for the R1 and false for the tag.
 */
using Prireto.Evnolia.DataAccess.Domain.Asset;
using Prireto.Evnolia.Services.API.Domain.Asset;

namespace Prireto.Evnolia.Services.API.Services.Extensions;

public static class R1ProductExtensions
{
    public static void UpdateR1Products(this R1Product thisItem, ProductTypeDto r1, ProductTypeDto tag, string payload)
    {
        thisItem.R1.UpdateFrom(r1);
        thisItem.Tag.UpdateFrom(tag);
        thisItem.R1.UpdateSerialNo(payload, true);
        thisItem.Tag.UpdateSerialNo(payload, false);
    }
}
