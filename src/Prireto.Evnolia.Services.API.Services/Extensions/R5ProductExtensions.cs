/*
 * Copies product-type data into the R5 and its tag, then has each take its serial number from the
 * same payload, with true passed for the R5 and false for the tag.
 */
using Prireto.Evnolia.DataAccess.Domain.Asset;
using Prireto.Evnolia.Services.API.Domain.Asset;

namespace Prireto.Evnolia.Services.API.Services.Extensions;

public static class R5ProductExtensions
{
    public static void UpdateR5Products(this R5Product thisItem, ProductTypeDto r5, ProductTypeDto tag, string payload)
    {
        thisItem.R5.UpdateFrom(r5);
        thisItem.Tag.UpdateFrom(tag);
        thisItem.R5.UpdateSerialNo(payload, true);
        thisItem.Tag.UpdateSerialNo(payload, false);
    }
}
