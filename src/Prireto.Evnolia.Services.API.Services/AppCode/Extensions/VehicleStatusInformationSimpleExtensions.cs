/*
 * Copies asset-side data into a simplified vehicle status: number, commission state, licence
 * plate, asset type and a configuration table cut down to that type's rows. The asset overload
 * looks up the type and then calls the config overload with the type's ConfigId.
 */
using Prireto.Evnolia.Domain.Asset;
using Prireto.Evnolia.Services.API.Domain.Asset;

namespace Prireto.Evnolia.Services.API.Services.AppCode.Extensions;

public static class VehicleStatusInformationSimpleExtensions
{
    public static void UpdateFrom(this VehicleStatusInformationSimple thisItem, Prireto.Integration.Odoo.API.Domain.Vehicle.Vehicle vehicle)
    {
        thisItem.VehicleNo = vehicle.VehicleNo;
        // Commissioned is decided by a case-insensitive match of the status text, so
        // "commissioned" also counts.
        thisItem.IsCommissioned = vehicle.VehicleStatus.Equals("Commissioned", StringComparison.InvariantCultureIgnoreCase);
    }

    public static void UpdateFrom(this VehicleStatusInformationSimple thisItem, Prireto.Evnolia.Services.API.Domain.Asset.Vehicle vehicle)
    {
        thisItem.VehicleNo = vehicle.VehicleNo;
        thisItem.LicensePlate = vehicle.LicensePlate;
    }

    public static void UpdateFrom(this VehicleStatusInformationSimple thisItem, int assetId, IList<AssetType> assetTypes, SystemConfigurationTable configTable)
    {
        var assetType = assetTypes.FirstOrDefault(item => item.Id == assetId);
        // An unknown asset id returns early and leaves Asset and ConfigTable as they were.
        if(assetType is null)
        {
            return;
        }

        thisItem.Asset = assetType;
        thisItem.UpdateFrom(assetType.ConfigId, configTable);
    }

    public static void UpdateFrom(this VehicleStatusInformationSimple thisItem, int configId, SystemConfigurationTable configTable)
    {
        // No matching row gives a table with empty Data. The new table reuses the same Columns
        // object as the source table.
        var items = configTable.Data.Where(x => x.Id == configId).ToList();

        var newConfigTable = new SystemConfigurationTable()
        {
            Columns = configTable.Columns,
            Data = items
        };

        thisItem.ConfigTable = newConfigTable;
    }
}
