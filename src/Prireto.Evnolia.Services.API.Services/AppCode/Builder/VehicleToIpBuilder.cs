/*
 * Extension methods that turn a single GTFS-based or NDOV-based stop-monitoring record into a
 * VehicletoIp carrying an internal sign message and a stop-request flag. Both read the same fields
 * and share BuildInternalSignMessage. A null record gives null.
 */
using Prireto.Common.Core.Extensions;
using Prireto.Integration.GTFS.DataAccess.Domain;
using Prireto.Integration.GTFS.DataAccess.PostgreSQL.Extensions;
using Prireto.Integration.GTFS.Domain;
using Prireto.Integration.NDOV.Domain.API;
using Prireto.Evnolia.Domain.AVMS;

namespace Prireto.Evnolia.Services.API.Services.AppCode.Builder;

public static class VehicleToIpBuilder
{
    public static VehicletoIp BuildVehicleToIpUsingGtfs(this StopMonitoringDto dto)
    {
        if (dto == null) return null;
        
        var vehicletoIp = new VehicletoIp
        {
            InternalSignMessage = BuildInternalSignMessage((dto.PositionSpeed, dto.StopName)), 
            StopRequest = dto.CurrentStatus.IsVehicleStatusEqualsTo(MTVehicleStopStatus.INCOMING_AT) ? 1 : 0
        };

        return vehicletoIp;
    }
    
    public static VehicletoIp BuildVehicleToIpUsingNdov(this RawStopMonitoring dto)
    {
        if (dto == null) return null;

        var vehicletoIp = new VehicletoIp
        {
            InternalSignMessage = BuildInternalSignMessage((dto.PositionSpeed, dto.StopName)), 
            StopRequest = dto.CurrentStatus.IsVehicleStatusEqualsTo(MTVehicleStopStatus.INCOMING_AT) ? 1 : 0
        };

        return vehicletoIp;
    }
    
    private static InternalSignMessage BuildInternalSignMessage((double PositionSpeed, string StopName) dto) => new()
    {
        Speed = dto.PositionSpeed == 0 ? DoubleExtensions.GetRandomNumber(5, 20) : dto.PositionSpeed,
        Text = $"Approaching {dto.StopName}"
    };
}
