using Prireto.Evnolia.DataAccess.Domain.Asset;

namespace Prireto.Evnolia.DataAccess.PostgreSQL.AppCode;

/// <summary>
/// Finds the asset type of a vehicle number, as the services do it: an asset type with fleet ids and a vehicle
/// number range takes the numbers of that range; one with fleet ids only takes the vehicles listed in them
/// (comma separated). Asset types without fleet ids take no vehicle. The first asset type that matches wins.
/// </summary>
public static class AssetTypeMatcher
{
    /// <summary>The configuration key of the asset type for vehicles that no asset type takes.</summary>
    public const string DefaultAssetTypeIdKey = "OperatorInfoSettings:DefaultAssetId";

    public static AssetTypeDto? FindByVehicleNo(IEnumerable<AssetTypeDto> assetTypes, string vehicleNo)
    {
        var trimmedVehicleNo = vehicleNo.Trim();
        foreach (var assetType in assetTypes)
        {
            if (string.IsNullOrEmpty(assetType.FleetIds))
            {
                continue;
            }

            if (assetType is { MinVehicleNo: not null, MaxVehicleNo: not null })
            {
                if (int.TryParse(trimmedVehicleNo, out var number) &&
                    number >= assetType.MinVehicleNo.Value && number <= assetType.MaxVehicleNo.Value)
                {
                    return assetType;
                }

                continue;
            }

            var fleetIds = assetType.FleetIds.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
            if (fleetIds.Contains(trimmedVehicleNo, StringComparer.InvariantCultureIgnoreCase))
            {
                return assetType;
            }
        }

        return null;
    }
}
