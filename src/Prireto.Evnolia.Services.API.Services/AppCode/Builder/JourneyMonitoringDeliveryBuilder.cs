using Prireto.Common.Core.Utils;
using Prireto.Common.DataAccess.Domain;
using Prireto.Integration.GTFS.DataAccess.Domain;
using Prireto.Integration.GTFS.DataAccess.PostgreSQL.Extensions;
using Prireto.Integration.NDOV.Domain.API;
using Prireto.Evnolia.Domain.AVMS;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Prireto.Evnolia.Services.API.Services.AppCode.Builder;

/// <summary>
/// Builds one journey monitoring delivery from stop monitoring rows, with the first row treated as
/// the vehicle's current stop.
/// </summary>
public class JourneyMonitoringDeliveryBuilder
{
    /// <summary>
    /// Returns null for an empty list. The first row alone supplies the monitored call, the
    /// previous call, the header fields and the version.
    /// </summary>
    public JourneyMonitoringDelivery? BuildUsingGtfs(IList<StopMonitoringDto> dtos, long id, bool onlyMonitoredCall = false, IReadOnlyList<MTGeoCoordinate>? skippedStops = null)
    {
        StopMonitoringDto? dto = dtos.FirstOrDefault();

        if (dto is null)
        {
            return null;
        }

        MonitoredCallSource monitoredCallSource = new(
            dto.StopId,
            dto.StopSequence,
            dto.AimedArrivalDate,
            dto.AimedDepartureDate,
            dto.ExpectedArrivalDate,
            dto.ExpectedDepartureDate,
            dto.CurrentStatus,
            dto.RemainingDistance);
        // Delay is ArrivalDelay divided by 60. With integer operands the remainder is dropped, so
        // 150 gives 2 and -90 gives -1. A null ShapeId becomes an empty PatternRef.
        MonitoredJourney monitoredJourney = new()
        {
            ItemIdentifier = id,
            RecordedAtTime = dto.RecordedAt,
            PatternRef = dto.ShapeId ?? string.Empty,
            JourneyRef = dto.TripId,
            Delay = dto.ArrivalDelay / 60,
            OriginPlannedDepartureTime = dto.OriginDepartureDate,
            DestinationPlannedArrivalTime = dto.DestinationArrivalDate,
            MonitoredCall = BuildMonitoredCall(monitoredCallSource)
        };
        
        // A null list adds no Extensions. An empty list still adds Extensions with an empty
        // SkippedStops set. Every listed stop is flagged Skipped = true.
        if (skippedStops is not null)
        {
            var skippedStopsData = new
            {
                SkippedStops = skippedStops.Select(x => 
                    new
                    {
                        x.Id,
                        x.Name,
                        Sequence = x.Sequence,
                        Skipped = true,
                    })
            };
            
            monitoredJourney.Extensions = new Prireto.Evnolia.Domain.AVMS.Extensions
            {
                Items = skippedStopsData.ToXmlElements()
            };
        }

        // Onward calls include every row, the first one too, so the monitored stop also appears as
        // the first onward call.
        if (!onlyMonitoredCall)
        {
            // Inside the lambda, dto is each row in turn, not the first row.
            List<OnwardCall> onwardCalls = dtos.Select(dto =>
            {
                return new OnwardCall()
                {
                    StopPointRef = dto.StopId,
                    Order = dto.StopSequence,
                    DistanceFromStop = dto.RemainingDistance,
                    PlannedArrivalTime = dto.AimedArrivalDate,
                    PlannedDepartureTime = dto.AimedDepartureDate,
                    ExpectedArrivalTime = dto.ExpectedArrivalDate,
                    ExpectedDepartureTime = dto.ExpectedDepartureDate
                };
            }).ToList();

            // The previous call reuses the first row's stop, not an earlier stop in the list.
            PreviousCallSource previousCallSource = new(
                dto.StopId,
                dto.StopSequence,
                dto.ExpectedArrivalDate,
                dto.ExpectedDepartureDate
            );

            monitoredJourney.PreviousCalls = BuildPreviousCalls(previousCallSource);
            monitoredJourney.OnwardCalls = onwardCalls;
        }

        JourneyMonitoringDelivery journeyMonitoringDelivery = new()
        {
            MonitoredJourney = monitoredJourney,
            version = dto.Version
        };

        return journeyMonitoringDelivery;
    }

    /// <summary>
    /// Same shape as the GTFS variant, but without skipped stops, and PatternId is copied as is
    /// with no empty-string fallback.
    /// </summary>
    public JourneyMonitoringDelivery? BuildUsingNdov(IList<RawStopMonitoring> dtos, long id, bool onlyMonitoredCall = false)
    {
        RawStopMonitoring? dto = dtos.FirstOrDefault();

        if (dto is null)
        {
            return null;
        }

        MonitoredCallSource monitoredCallSource = new(
            dto.StopId,
            dto.StopSequence,
            dto.AimedArrivalDate,
            dto.AimedDepartureDate,
            dto.ExpectedArrivalDate,
            dto.ExpectedDepartureDate,
            dto.CurrentStatus,
            dto.RemainingDistance);
        
        MonitoredJourney monitoredJourney = new()
        {
            ItemIdentifier = id,
            RecordedAtTime = dto.RecordedAt,
            PatternRef = dto.PatternId,
            JourneyRef = dto.TripId,
            Delay = dto.ArrivalDelay / 60,
            OriginPlannedDepartureTime = dto.OriginDepartureDate,
            DestinationPlannedArrivalTime = dto.DestinationArrivalDate,
            MonitoredCall = BuildMonitoredCall(monitoredCallSource)
        };
        
        if (!onlyMonitoredCall)
        {
            List<OnwardCall> onwardCalls = dtos.Select(dto =>
            {
                return new OnwardCall()
                {
                    StopPointRef = dto.StopId,
                    Order = dto.StopSequence,
                    DistanceFromStop = dto.RemainingDistance,
                    PlannedArrivalTime = dto.AimedArrivalDate,
                    PlannedDepartureTime = dto.AimedDepartureDate,
                    ExpectedArrivalTime = dto.ExpectedArrivalDate,
                    ExpectedDepartureTime = dto.ExpectedDepartureDate
                };
            }).ToList();

            PreviousCallSource previousCallSource = new(
                dto.StopId,
                dto.StopSequence,
                dto.ExpectedArrivalDate,
                dto.ExpectedDepartureDate
            );

            monitoredJourney.PreviousCalls = BuildPreviousCalls(previousCallSource);
            monitoredJourney.OnwardCalls = onwardCalls;
        }

        JourneyMonitoringDelivery journeyMonitoringDelivery = new()
        {
            MonitoredJourney = monitoredJourney,
            version = dto.Version
        };

        return journeyMonitoringDelivery;
    }

    /// <summary>
    /// Always holds exactly one call. Expected times are reported as actual times.
    /// </summary>
    private static PreviousCalls BuildPreviousCalls(PreviousCallSource dto) =>
        new()
        {
            PreviousCall = new()
            {
                StopPointRef = dto.StopId,
                Order = dto.StopSequence,
                ActualDepartureTime = dto.ExpectedDepartureDate,
                ActualArrivalTime = dto.ExpectedArrivalDate
            }
        };
    
    /// <summary>
    /// VehicleAtStop is true only when CurrentStatus matches Atstop.
    /// </summary>
    private static MonitoredCall BuildMonitoredCall(MonitoredCallSource dto)
    {
        return new MonitoredCall
        {
            StopPointRef = dto.StopId,
            Order = dto.StopSequence,
            DistanceFromStop = dto.RemainingDistance,
            PlannedArrivalTime = dto.AimedArrivalDate,
            PlannedDepartureTime = dto.AimedDepartureDate,
            ExpectedArrivalTime = dto.ExpectedArrivalDate,
            ExpectedDepartureTime = dto.ExpectedDepartureDate,
            VehicleAtStop = dto.CurrentStatus.IsVehicleStatusEqualsTo(Prireto.Integration.GTFS.Domain.MTVehicleStopStatus.Atstop)
        };
    }

    /// <summary>
    /// These records carry just the fields both row types share, so one builder method serves GTFS
    /// and NDOV.
    /// </summary>
    private record PreviousCallSource(
        string StopId,
        int StopSequence,
        DateTimeOffset? ExpectedArrivalDate,
        DateTimeOffset? ExpectedDepartureDate);

    private record MonitoredCallSource(
        string StopId,
        int StopSequence,
        DateTimeOffset AimedArrivalDate,
        DateTimeOffset AimedDepartureDate,
        DateTimeOffset? ExpectedArrivalDate,
        DateTimeOffset? ExpectedDepartureDate,
        string CurrentStatus,
        double? RemainingDistance);
}
