/*
 * Builds a vehicle monitoring delivery that describes a vehicle's progress between two stops, from
 * a list of GTFS-based or NDOV-based stop-monitoring records. Only the first and last records are
 * used. The first gives the trip reference, recording time and version and serves as the previous
 * call; the last serves as the monitored call. Both entry points reduce their records to the same
 * tuple shape, bridging the differently spelled distance properties, before handing them to
 * BuildProgressBetweenStops. An empty list gives null.
 */
using System.Collections.Generic;
using System.Linq;
using Prireto.Common.Core.Extensions;
using Prireto.Integration.GTFS.DataAccess.Domain;
using Prireto.Integration.GTFS.DataAccess.PostgreSQL.Extensions;
using Prireto.Integration.GTFS.Domain;
using Prireto.Evnolia.Domain.AVMS;
using Prireto.Evnolia.Services.API.Interfaces;

namespace Prireto.Evnolia.Services.API.Services.AppCode.Builder;

public class VehicleMonitoringDeliveryBuilder
{
    public VehicleMonitoringDelivery BuildUsingGtfs(IList<StopMonitoringDto> dtos, long id, bool onlyMonitoredCall = false)
    {
        var first = dtos.FirstOrDefault();
        var last = dtos.LastOrDefault();
        // With a single record, first and last are the same object, so the previous and monitored
        // calls name one stop and the link distance is 0.
        if (first == null || last == null) return null;

        var firstDto = (first.StopId, first.StopSequence, first.CurrentStatus, first.ShapeDistTravelled);
        var lastDto = (last.StopId, last.StopSequence, last.CurrentStatus, last.ShapeDistTravelled);

        var vehicleActivity = new VehicleActivity
        {
            ItemIdentifier = id,
            JourneyPatternRef = first.TripId,
            RecordedAtTime = first.RecordedAt,
            ProgressBetweenStops = BuildProgressBetweenStops(firstDto, lastDto, onlyMonitoredCall)
        };

        var vehicleMonitoringDelivery = new VehicleMonitoringDelivery
        {
            version = first.Version,
            VehicleActivity = vehicleActivity
        };

        return vehicleMonitoringDelivery;
    }
    
    public VehicleMonitoringDelivery BuildUsingNdov(IList<Integration.NDOV.Domain.API.RawStopMonitoring> dtos, 
        long id, bool onlyMonitoredCall = false)
    {
        var first = dtos.FirstOrDefault();
        var last = dtos.LastOrDefault();
        if (first == null || last == null) return null;

        var firstDto = (first.StopId, first.StopSequence, first.CurrentStatus, first.ShapeDistTraveled);
        var lastDto = (last.StopId, last.StopSequence, last.CurrentStatus, last.ShapeDistTraveled);

        var vehicleActivity = new VehicleActivity
        {
            ItemIdentifier = id,
            JourneyPatternRef = first.TripId,
            RecordedAtTime = first.RecordedAt,
            ProgressBetweenStops = BuildProgressBetweenStops(firstDto, lastDto, onlyMonitoredCall)
        };

        var vehicleMonitoringDelivery = new VehicleMonitoringDelivery
        {
            version = first.Version,
            VehicleActivity = vehicleActivity
        };

        return vehicleMonitoringDelivery;
    }

    private static ProgressBetweenStops BuildProgressBetweenStops((string StopId, int StopSequence, string CurrentStatus, double? ShapeDistTravelled) firstDto, 
        (string StopId, int StopSequence, string CurrentStatus, double? ShapeDistTravelled) lastDto, 
        bool onlyMonitoredCall = false)
    {
        // A missing shape distance counts as 0. For example, first 1200.5 and last 1850.0 give a
        // link distance of 649.5, while a null first distance would make it the last record's full
        // 1850.0.
        var firstDistTravelled = firstDto.ShapeDistTravelled.GetValueOrDefault();
        var lastDistTravelled = lastDto.ShapeDistTravelled.GetValueOrDefault();
        var progressBetweenStops = new ProgressBetweenStops
        {
            MonitoredCallRef = BuildMonitoredCallRef((lastDto.StopId, lastDto.StopSequence, lastDto.CurrentStatus)),
            LinkDistance = lastDistTravelled - firstDistTravelled
        };

        // With onlyMonitoredCall set, PreviousCallRef stays unset and only the monitored call and
        // link distance are reported.
        if (!onlyMonitoredCall)
        {
            progressBetweenStops.PreviousCallRef = BuildPreviousCallRef((firstDto.StopId, firstDto.StopSequence));
        }

        return progressBetweenStops;
    }

    private static MonitoredCallRef BuildMonitoredCallRef((string StopId, int StopSequence, string CurrentStatus) dto)
    {
        return new MonitoredCallRef
        {
            StopPointRef = dto.StopId,
            Order = dto.StopSequence,
            VehicleAtStop = dto.CurrentStatus.IsVehicleStatusEqualsTo(MTVehicleStopStatus.Atstop)
        };
    }
    
    private static PreviousCallRef BuildPreviousCallRef((string StopId, int StopSequence) dto)
    {
        return new PreviousCallRef
        {
            StopPointRef = dto.StopId,
            Order = dto.StopSequence
        };
    }
}
