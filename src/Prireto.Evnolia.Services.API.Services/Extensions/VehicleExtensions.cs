/*
 * Copies vehicle data between the API's Vehicle and Train objects, the data-access VehicleDto, the
 * create and update request models and an LRV consist response. Each UpdateFrom overwrites the
 * target's fields in place and returns nothing. ToVehicleDto builds a new DTO in the other
 * direction. The DTO's Id and Name map to VehicleNo and FleetId.
 */
using Prireto.Common.Core.Extensions;
using Prireto.Evnolia.DataAccess.Domain.Asset;
using Prireto.Evnolia.Services.API.Domain;
using Prireto.Evnolia.Services.API.Domain.Asset;
using VehicleDto = Prireto.Evnolia.DataAccess.Domain.Asset.VehicleDto;

namespace Prireto.Evnolia.Services.API.Services.Extensions;

public static class VehicleExtensions
{
    public static void UpdateFrom(this Vehicle thisItem, VehicleDto dto)
    {
        thisItem.VehicleNo = dto.Id;
        thisItem.FleetId = dto.Name;
        thisItem.LicensePlate = dto.LicensePlate;
        thisItem.AssetTypeId = dto.AssetTypeId;
        // When the DTO has no AssetType, Concession, Type and ConfigId are set to null rather than
        // keeping their previous values.
        thisItem.Concession = dto.AssetType?.Concession;
        thisItem.Type = dto.AssetType?.ShortName;
        thisItem.ConfigId = dto.AssetType?.ConfigId;
        thisItem.R5IPAddress = dto.R5IpAddress.OrEmpty();
        thisItem.R1IPAddress = dto.R1IpAddress.OrEmpty();
        thisItem.LastVcg1Online = dto.LastVcg1Online;
        thisItem.LastVcg2Online = dto.LastVcg2Online;
        thisItem.LastVcg1Offline = dto.LastVcg1Offline;
        thisItem.LastVcg2Offline = dto.LastVcg2Offline;
    }
    
    /// <summary>
    /// Applies the same field mapping as the Vehicle overload, but to a Train.
    /// </summary>
    public static void UpdateFrom(this Train thisItem, VehicleDto dto)
    {
        thisItem.VehicleNo = dto.Id;
        thisItem.FleetId = dto.Name;
        thisItem.LicensePlate = dto.LicensePlate;
        thisItem.AssetTypeId = dto.AssetTypeId;
        thisItem.Concession = dto.AssetType?.Concession;
        thisItem.Type = dto.AssetType?.ShortName;
        thisItem.ConfigId = dto.AssetType?.ConfigId;
        thisItem.R5IPAddress = dto.R5IpAddress.OrEmpty();
        thisItem.R1IPAddress = dto.R1IpAddress.OrEmpty();
        thisItem.LastVcg1Online = dto.LastVcg1Online;
        thisItem.LastVcg2Online = dto.LastVcg2Online;
        thisItem.LastVcg1Offline = dto.LastVcg1Offline;
        thisItem.LastVcg2Offline = dto.LastVcg2Offline;
    }

    public static void UpdateFrom(this Train thisItem, LRVConsistDataResponse lrvResp)
    {
        // int.Parse and long.Parse throw if VehicleId or TripId is null, not numeric or out of
        // range. A failure on TripId leaves TrainId already assigned and TrainCategory unchanged.
        thisItem.TrainId = int.Parse(lrvResp.VehicleId);
        thisItem.TripId = long.Parse(lrvResp.TripId);
        thisItem.TrainCategory = lrvResp.Category;
    }

    public static void UpdateFrom(this Vehicle thisItem, VehicleCreateModel model)
    {
        thisItem.VehicleNo = model.VehicleNo;
        thisItem.AssetTypeId = model.AssetTypeId;
        thisItem.FleetId = model.FleetId;
    }

    /// <summary>
    /// The vehicle number comes from the id argument, not from the update model.
    /// </summary>
    public static void UpdateFrom(this Vehicle thisItem, string id, VehicleUpdateModel model)
    {
        thisItem.VehicleNo = id;
        thisItem.AssetTypeId = model.AssetTypeId;
        thisItem.FleetId = model.FleetId;
    }

    public static VehicleDto ToVehicleDto(this Vehicle thisItem, bool includeDeviceLatestOnline = false)
    {
        var dto = new VehicleDto
        {
            Id = thisItem.VehicleNo,
            Name = thisItem.FleetId,
            AssetTypeId = thisItem.AssetTypeId,
        };
        // Id, Name and AssetTypeId are always copied. The four VCG online and offline timestamps
        // are added only when the flag is true, and the other DTO properties keep their defaults.
        if (includeDeviceLatestOnline)
        {
            dto.LastVcg1Online = thisItem.LastVcg1Online;
            dto.LastVcg2Online = thisItem.LastVcg2Online;
            dto.LastVcg1Offline = thisItem.LastVcg1Offline;
            dto.LastVcg2Offline = thisItem.LastVcg2Offline;
        }
        return dto;
    }

}
