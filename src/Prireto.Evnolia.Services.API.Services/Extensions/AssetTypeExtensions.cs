using Prireto.Evnolia.DataAccess.Domain.Asset;
using Prireto.Evnolia.Domain.Enumerations;
using Prireto.Evnolia.Services.API.Domain.Asset;

namespace Prireto.Evnolia.Services.API.Services.Extensions;

public static class AssetTypeExtensions
{
    /// <summary>
    /// Copies every field, the id included, so the entity takes on the identity of the DTO.
    /// </summary>
    public static void UpdateFrom(this AssetType thisItem, AssetTypeDto dto)
    {
        thisItem.Id = dto.Id;
        thisItem.Class = dto.Class;
        thisItem.ConfigId = dto.ConfigId;
        thisItem.Type = dto.Type;
        thisItem.ShortName = dto.ShortName;
        thisItem.Concession = dto.Concession;
    }

    /// <summary>A new asset type of <paramref name="assetClass"/> from the model. The asset enumerations are the
    /// dropdown entries the model's values were picked from; the values are kept as picked.</summary>
    public static void UpdateFrom(this AssetType thisItem, AssetTypeModel model, IList<AssetEnumDto> assetEnums,
        AssetClass assetClass)
    {
        // The enum member's name is what gets stored as the class text.
        thisItem.Class = assetClass.ToString();
        thisItem.UpdateFromModel(model);
    }

    /// <summary>The asset type <paramref name="id"/> as changed by the model (the model carries no class).</summary>
    public static void UpdateFrom(this AssetType thisItem, AssetTypeModel model, int id, IList<AssetEnumDto> assetEnums)
    {
        // Class is not touched here, so the stored class stays as it was.
        thisItem.Id = id;
        thisItem.UpdateFromModel(model);
    }

    public static AssetTypeDto ToAssetDto(this AssetType thisItem)
    {
        return new AssetTypeDto
        {
            Id = thisItem.Id,
            Class = thisItem.Class,
            ConfigId = thisItem.ConfigId,
            Type = thisItem.Type,
            ShortName = thisItem.ShortName,
            Concession = thisItem.Concession
        };
    }

    /// <summary>
    /// Fields shared by create and update; callers set Id and Class themselves.
    /// </summary>
    private static void UpdateFromModel(this AssetType thisItem, AssetTypeModel model)
    {
        thisItem.ConfigId = model.ConfigId;
        thisItem.Type = model.Type;
        thisItem.ShortName = model.ShortName;
        thisItem.Concession = model.Concession;
    }
}
