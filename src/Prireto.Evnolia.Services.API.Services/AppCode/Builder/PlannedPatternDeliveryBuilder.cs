using System.Collections.Generic;
using System.Linq;
using Prireto.Common.Core.Extensions;
using Prireto.Common.Core.Utils;
using Prireto.Integration.GTFS.DataAccess.Domain;
using Prireto.Integration.GTFS.Entities.Enumerations;
using Prireto.Evnolia.Domain.AVMS;

namespace Prireto.Evnolia.Services.API.Services.AppCode.Builder;

/// <summary>
/// Builds the planned pattern message; route-level fields come from the first entry, and every
/// entry becomes a pattern stop.
/// </summary>
public class PlannedPatternDeliveryBuilder
{
    public PlannedPatternDelivery BuildUsingGtfs(IList<StopMonitoringDto> dtos, bool useTripHeadsignAsRouteName)
    {
        var first = dtos.FirstOrDefault();
        // An empty list yields null.
        if (first == null) return null;

        var patternStops = dtos.Select(item => new PatternStop
        {
            StopPointName = item.StopName,
            StopPointPlatformCode = item.StopPlatformCode,
            StopPointPlatformName = item.StopPlatformName,
            StopPointRef = item.StopId,
            Order = item.StopSequence
        }).ToList();
        
        // Line label choice: with the flag set, the trip headsign (null becomes empty); otherwise
        // the long name, or the description when the long name is null or empty. A long name of
        // only spaces is kept, unlike the whitespace check in the NDOV path.
        string externalLineRef = useTripHeadsignAsRouteName ? first.TripHeadsign.OrEmpty() :
            string.IsNullOrEmpty(first.RouteLongName) ? first.RouteDescription.OrEmpty() : first.RouteLongName;

        // OUTWARD is the default passed to GetEnumFromInteger together with the GTFS direction id.
        string directionRef = TypeConverter
            .GetEnumFromInteger(first.DirectionId, DirectionType.OUTWARD)
            .ToString();

        string lineRef = first.RouteShortcut.OrEmpty();

        var plannedPattern = new PlannedPattern
        {
            RecordedAtTime = first.RecordedAt,
            PatternRef = first.ShapeId.OrEmpty(),
            VehicleJourneyRef = first.TripId,
            RouteRef = first.RouteId,
            LineRef = lineRef,
            PublishedLineLabel = externalLineRef,
            PublishedTtsLineLabel = externalLineRef,
            DirectionRef = directionRef,
            ExternalLineRef = externalLineRef,
            OriginName = first.OriginStopName,
            DestinationName = first.DestinationStopName,
            PatternStops = patternStops
        };

        var plannedPatternDelivery = new PlannedPatternDelivery
        {
            version = first.Version,
            PlannedPattern = plannedPattern,
        };

        return plannedPatternDelivery;
    }
    
    public PlannedPatternDelivery BuildUsingNdov(IList<Integration.NDOV.Domain.API.RawStopMonitoring> dtos)
    {
        var first = dtos.FirstOrDefault();
        if (first == null) return null;

        // NDOV entries carry no platform data, so these stops leave the platform code and name
        // unset.
        var patternStops = dtos.Select(item => new PatternStop
        {
            StopPointName = item.StopName,
            StopPointRef = item.StopId,
            Order = item.StopSequence
        }).ToList();
        
        // A blank or whitespace-only headsign falls back to the route name, e.g. headsign "  " and
        // route "12" gives "12".
        string externalLineRef = string.IsNullOrWhiteSpace(first.TripHeadsign) ? first.RouteName : first.TripHeadsign;
        string directionRef = first.Direction;
        string lineRef = first.RouteName;

        var plannedPattern = new PlannedPattern
        {
            RecordedAtTime = first.RecordedAt,
            PatternRef = first.PatternId,
            VehicleJourneyRef = first.TripId,
            RouteRef = first.RouteId,
            LineRef = lineRef,
            PublishedLineLabel = externalLineRef,
            PublishedTtsLineLabel = externalLineRef,
            DirectionRef = directionRef,
            ExternalLineRef = externalLineRef,
            OriginName = first.OriginStopName,
            DestinationName = first.DestinationStopName,
            PatternStops = patternStops
        };

        var plannedPatternDelivery = new PlannedPatternDelivery
        {
            version = first.Version,
            PlannedPattern = plannedPattern,
        };

        return plannedPatternDelivery;
    }
}
