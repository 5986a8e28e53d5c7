/*
 * Builds a pattern monitoring delivery from one vehicle's stop-monitoring records, taken from
 * either a GTFS-based or an NDOV-based source. Both entry points follow the same path. The first
 * record supplies the recording time, pattern reference, version and monitored call. Every record,
 * the first included, becomes an onward call in list order. GetMonitoredCallRef is shared so the
 * monitored call is formed the same way for both sources.
 */
using System.Collections.Generic;
using System.Linq;
using Prireto.Integration.GTFS.DataAccess.Domain;
using Prireto.Integration.GTFS.DataAccess.PostgreSQL.Extensions;
using Prireto.Integration.GTFS.Domain;
using Prireto.Integration.NDOV.Domain.API;
using Prireto.Evnolia.Domain.AVMS;

namespace Prireto.Evnolia.Services.API.Services.AppCode.Builder;

public class PatternMonitoringDeliveryBuilder
{
    public PatternMonitoringDelivery BuildUsingGtfs(IList<StopMonitoringDto> dtos, long id)
    {
        var first = dtos.FirstOrDefault();
        // FirstOrDefault yields null for an empty list and for a null first element, and either
        // case returns null before any mapping.
        if (first == null) return null;

        var onwardCalls = dtos.Select(dto => new OnwardCallRef
        {
            StopPointRef = dto.StopId,
            Order = dto.StopSequence
        }).ToList();
        
        var firstDto = (first.StopId, first.StopSequence, first.CurrentStatus);

        var monitoredPattern = new MonitoredPattern
        {
            ItemIdentifier = id,
            RecordedAtTime = first.RecordedAt,
            PatternRef = first.ShapeId ?? string.Empty,
            OnwardCalls = onwardCalls,
            MonitoredCallRef = GetMonitoredCallRef(firstDto)
        };

        var patternMonitoringDelivery = new PatternMonitoringDelivery
        {
            MonitoredPattern = monitoredPattern,
            version = first.Version
        };

        return patternMonitoringDelivery;
    }
    
    public PatternMonitoringDelivery BuildUsingNdov(IList<RawStopMonitoring> dtos, long id)
    {
        var first = dtos.FirstOrDefault();
        if (first == null) return null;

        var onwardCalls = dtos.Select(dto => new OnwardCallRef
        {
            StopPointRef = dto.StopId,
            Order = dto.StopSequence
        }).ToList();
        
        var firstDto = (first.StopId, first.StopSequence, first.CurrentStatus);

        var monitoredPattern = new MonitoredPattern
        {
            ItemIdentifier = id,
            RecordedAtTime = first.RecordedAt,
            PatternRef = first.PatternId,
            OnwardCalls = onwardCalls,
            MonitoredCallRef = GetMonitoredCallRef(firstDto)
        };

        var patternMonitoringDelivery = new PatternMonitoringDelivery
        {
            MonitoredPattern = monitoredPattern,
            version = first.Version
        };

        return patternMonitoringDelivery;
    }

    /// <summary>
    /// VehicleAtStop is true only when IsVehicleStatusEqualsTo matches the status to Atstop, so any
    /// other status, in transit included, gives false.
    /// </summary>
    private static MonitoredCallRef GetMonitoredCallRef((string StopId, int StopSequence, string CurrentStatus) dto) => new()
    {
        StopPointRef = dto.StopId,
        Order = dto.StopSequence,
        VehicleAtStop = dto.CurrentStatus.IsVehicleStatusEqualsTo(MTVehicleStopStatus.Atstop)
    };
}
