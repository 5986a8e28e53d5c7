/*
 * Builds a run monitoring delivery that describes one vehicle's current run from a single
 * GTFS-based or NDOV-based record. Each entry point packs the status, pattern and trip ids into a
 * tuple for GetCurrentRunInfo and passes the vehicle label to GetMonitoredRunStateExtensions. Both
 * sources therefore share the same rules for run state and driver id. A null record gives null.
 */
using Prireto.Common.Core.Extensions;
using Prireto.Integration.GTFS.DataAccess.Domain;
using Prireto.Integration.GTFS.DataAccess.PostgreSQL.Extensions;
using Prireto.Integration.GTFS.Domain;
using Prireto.Integration.NDOV.Domain.API;
using Prireto.Evnolia.Domain.AVMS;

namespace Prireto.Evnolia.Services.API.Services.AppCode.Builder;

public class RunMonitoringDeliveryBuilder
{
    public RunMonitoringDelivery BuildUsingGtfs(StopMonitoringDto dto, bool alwaysShowRouteInfo = true)
    {
        if (dto == null) return null;

        // The shape id fills the tuple slot that GetCurrentRunInfo writes out as the journey
        // pattern reference.
        var currentRunInfoFields = (dto.CurrentStatus, dto.ShapeId, dto.TripId);
        var monitoredRunState = new MonitoredRunState
        {
            RecordedAtTime = dto.RecordedAt,
            MonitoredBlockRef = dto.TripId.ToLong(100),
            CurrentRunInfo = GetCurrentRunInfo(currentRunInfoFields, alwaysShowRouteInfo),
            Extensions = GetMonitoredRunStateExtensions(dto.VehicleLabel)
        };

        var runMonitoringDelivery = new RunMonitoringDelivery
        {
            MonitoredRunState = monitoredRunState,
            version = dto.Version
        };

        return runMonitoringDelivery;
    }
    
    public RunMonitoringDelivery BuildUsingNdov(RawStopMonitoring dto, bool alwaysShowRouteInfo = true)
    {
        if (dto == null) return null;

        var currentRunInfoFields = (dto.CurrentStatus, dto.PatternId, dto.TripId);
        var monitoredRunState = new MonitoredRunState
        {
            RecordedAtTime = dto.RecordedAt,
            MonitoredBlockRef = dto.BlockId.ToLong(0),
            CurrentRunInfo = GetCurrentRunInfo(currentRunInfoFields, alwaysShowRouteInfo),
            Extensions = GetMonitoredRunStateExtensions(dto.VehicleLabel.ToString())
        };

        var runMonitoringDelivery = new RunMonitoringDelivery
        {
            MonitoredRunState = monitoredRunState,
            version = dto.Version
        };

        return runMonitoringDelivery;
    }


    private static CurrentRunInfo GetCurrentRunInfo((string CurrentStatus, string PatternId, string TripId) dto,
        bool alwaysShowRouteInfo)
    {
        var currentRunInfo = new CurrentRunInfo();
        // RunState is RunPattern whenever alwaysShowRouteInfo is true, which is the default;
        // otherwise it is RunPattern only while the vehicle is in transit. For example, with the
        // flag false and the vehicle at a stop, both RunState and PatternRunType end up empty.
        var runState = alwaysShowRouteInfo
            ? "RunPattern"
            : dto.CurrentStatus.IsVehicleStatusEqualsTo(MTVehicleStopStatus.IN_TRANSIT) ? "RunPattern" : "" ;
        // PatternRunType ignores alwaysShowRouteInfo. With the flag true and the vehicle at a
        // stop, the run state is RunPattern but the run type is empty.
        var runType = dto.CurrentStatus.IsVehicleStatusEqualsTo(MTVehicleStopStatus.IN_TRANSIT)
            ? "ServiceJourneyPattern"
            : "";
        currentRunInfo.RunState = runState;
        currentRunInfo.PatternRunType = runType;
        currentRunInfo.JourneyPatternRef = dto.PatternId;
        currentRunInfo.VehicleJourneyRef = dto.TripId;

        return currentRunInfo;
    }

    private static MonitoredRunStateExtensions GetMonitoredRunStateExtensions(string vehicleLabel)
    {
        var monitoredRunStateExtensions = new MonitoredRunStateExtensions();
        
        // The DriverID is the same value as the vehicle_label
        // As given from GTFS realtime when possible, otherwise NDOV.
        if (!string.IsNullOrWhiteSpace(vehicleLabel))
        {
            // A null or whitespace label leaves DriverId unset, but the extensions object is still
            // created and returned.
            monitoredRunStateExtensions.DriverId = vehicleLabel;
        }

        return monitoredRunStateExtensions;
    }
}
