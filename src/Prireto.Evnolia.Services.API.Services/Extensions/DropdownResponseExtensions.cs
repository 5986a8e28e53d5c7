/*
 * Copies an asset enumeration's value and label onto a dropdown entry.
 */
using Prireto.Common.Core;
using Prireto.Evnolia.DataAccess.Domain.Asset;

namespace Prireto.Evnolia.Services.API.Services.Extensions;

public static class DropdownResponseExtensions
{
    public static void UpdateFrom(this DropdownResponse thisItem, AssetEnumDto dto)
    {
        thisItem.Value = dto.Value;
        thisItem.Label = dto.Label;
    }
}
