/*
 * Wraps each kind of AVMS delivery in an AvmsPayloadFile that pairs a deferred serializer with a
 * deferred projection of selected fields. Each method only stores delegates. PayloadFactory calls
 * the supplied writeXml or writeJson when it is invoked, and HashProjection builds its anonymous
 * object or sequence when it is invoked. Both therefore read the delivery as it is at call time,
 * not as it was when the file object was made. Anonymous-type values compare by value, so
 * deliveries that differ only in fields left out of a projection give equal projection values.
 */
using Prireto.Common.Core.Utils;
using Prireto.Evnolia.Domain.AVMS;
using Prireto.Evnolia.Domain.Enumerations;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Prireto.Evnolia.Services.API.Services.Utils
{
    public static class AvmsPayloadFileGenerator
    {
        /// <summary>
        /// The projection keeps the first stopsPerDisplay pattern stops by ascending Order. Each
        /// element also carries the pattern's journey, line and label references, so a change to
        /// any of these changes every element. For example, stops with Order 3, 1, 2 and
        /// stopsPerDisplay 2 yield the entries for Order 1 and 2, and a stopsPerDisplay of zero or
        /// less yields none. A null delivery short-circuits the whole ?. chain to null, and ??
        /// turns that into an empty sequence.
        /// </summary>
        public static AvmsPayloadFile GeneratePlannedPatternDelivery(PlannedPatternDelivery plannedPatternDelivery, string fileName, Func<object, string, MemoryStream> writeXml, int stopsPerDisplay)
        {
            return new AvmsPayloadFile()
            {
                FileName = fileName,
                Category = AvmsPayloadCategory.PlannedPatternDelivery,
                Description = "Planned Pattern Delivery",
                PayloadFactory = () => writeXml(plannedPatternDelivery, "Planned Pattern Delivery"),
                HashProjection = () =>
                    plannedPatternDelivery?.PlannedPattern.PatternStops
                    .OrderBy(x => x.Order)
                    .Take(stopsPerDisplay)
                    .Select(x => new
                    {
                        x.StopPointName,
                        x.StopPointRef,
                        x.Order,
                        plannedPatternDelivery.PlannedPattern.VehicleJourneyRef,
                        plannedPatternDelivery.PlannedPattern.LineRef,
                        plannedPatternDelivery.PlannedPattern.PublishedLineLabel,
                    })
                    ?? [],
            };
        }

        public static AvmsPayloadFile GenerateVehicleMonitoringDelivery(VehicleMonitoringDelivery vehicleMonitoringDelivery, string fileName, Func<object, string, MemoryStream> writeXml)
        {
            return new AvmsPayloadFile()
            {
                FileName = fileName,
                Category = AvmsPayloadCategory.VehicleMonitoringDelivery,
                Description = "Vehicle Monitoring Delivery",
                PayloadFactory = () => writeXml(vehicleMonitoringDelivery, "Vehicle Monitoring Delivery"),
                HashProjection = () =>
                {
                    // A null delivery or VehicleActivity leaves every projected field null instead
                    // of throwing. PreviousCallRef gets its own ?. so that it can be null while
                    // the activity is present. Only the next and previous stop references and
                    // orders, plus the journey pattern reference, take part.
                    var activity = vehicleMonitoringDelivery?.VehicleActivity;

                    return new
                    {
                        NextStopRef = activity?.ProgressBetweenStops.MonitoredCallRef.StopPointRef,
                        NextOrder = activity?.ProgressBetweenStops.MonitoredCallRef.Order,
                        PreviousStopRef = activity?.ProgressBetweenStops.PreviousCallRef?.StopPointRef,
                        PreviousOrder = activity?.ProgressBetweenStops.PreviousCallRef?.Order,
                        activity?.JourneyPatternRef,
                    };
                },
            };
        }

        /// <summary>
        /// Only the current run's journey pattern and vehicle journey references are projected, and
        /// a null delivery gives an object with both null.
        /// </summary>
        public static AvmsPayloadFile GenerateRunMonitoringDelivery(RunMonitoringDelivery runMonitoringDelivery, string fileName, Func<object, string, MemoryStream> writeXml)
        {
            return new AvmsPayloadFile()
            {
                FileName = fileName,
                Category = AvmsPayloadCategory.VehicleMonitoringDelivery,
                Description = "Run Monitoring Delivery",
                PayloadFactory = () => writeXml(runMonitoringDelivery, "Run Monitoring Delivery"),
                HashProjection = () => new
                    {
                        runMonitoringDelivery?.MonitoredRunState.CurrentRunInfo.JourneyPatternRef,
                        runMonitoringDelivery?.MonitoredRunState.CurrentRunInfo.VehicleJourneyRef,
                    },
            };
        }

        /// <summary>
        /// Each of the first stopsPerDisplay onward calls by Order also repeats the monitored
        /// call's order and stop reference. The monitored call therefore only shows in the
        /// projection when at least one onward call is kept. A null delivery yields an empty
        /// sequence through ??.
        /// </summary>
        public static AvmsPayloadFile GeneratePatternMonitoringDelivery(PatternMonitoringDelivery patternMonitoringDelivery, string fileName, Func<object, string, MemoryStream> writeXml, int stopsPerDisplay)
        {
            return new AvmsPayloadFile()
            {
                FileName = fileName,
                Category = AvmsPayloadCategory.RealtimeAvmsOutputFile,
                Description = "Pattern Monitoring Delivery",
                PayloadFactory = () => writeXml(patternMonitoringDelivery, "Pattern Monitoring Delivery"),
                HashProjection = () =>
                    patternMonitoringDelivery?.MonitoredPattern.OnwardCalls
                    .OrderBy(x => x.Order)
                    .Take(stopsPerDisplay)
                    .Select(x => new
                    {
                        x.Order,
                        x.StopPointRef,
                        OrderMonitored = patternMonitoringDelivery.MonitoredPattern.MonitoredCallRef.Order,
                        StopPointRefMonitored = patternMonitoringDelivery.MonitoredPattern.MonitoredCallRef.StopPointRef,
                    }) ?? [],
            };
        }

        /// <summary>
        /// Built like the pattern projection, but arrival and departure times go through
        /// DateTimeHelper.GetCurrentMinuteDifferenceOnTimezone with timeZone rather than being
        /// projected raw. Each element also repeats the previous call and the monitored call. The
        /// previous-call time fields test PreviousCalls == null explicitly, because the helper is
        /// called with their values, while the reference fields use ?. instead. With no previous
        /// calls, all four previous-call fields are null.
        /// </summary>
        public static AvmsPayloadFile GenerateJourneyMonitoringDelivery(JourneyMonitoringDelivery journeyMonitoringDelivery, string fileName, Func<object, string, MemoryStream> writeXml, int stopsPerDisplay, string timeZone)
        {
            return new AvmsPayloadFile()
            {
                FileName = fileName,
                Category = AvmsPayloadCategory.VehicleMonitoringDelivery,
                Description = "Journey Monitoring Delivery",
                PayloadFactory = () => writeXml(journeyMonitoringDelivery, "Journey Monitoring Delivery"),
                HashProjection = () =>
                    journeyMonitoringDelivery?.MonitoredJourney.OnwardCalls
                    .OrderBy(x => x.Order)
                    .Take(stopsPerDisplay)
                    .Select(x => new
                    {
                        x.StopPointRef,
                        x.Order,
                        ExpectedArrivalTime = DateTimeHelper.GetCurrentMinuteDifferenceOnTimezone(x.ExpectedArrivalTime, timeZone),
                        ExpectedDepartureTime = DateTimeHelper.GetCurrentMinuteDifferenceOnTimezone(x.ExpectedDepartureTime, timeZone),
                        PreviousCallsStopPointRef = journeyMonitoringDelivery.MonitoredJourney.PreviousCalls?.PreviousCall.StopPointRef,
                        PreviousCallsOrder = journeyMonitoringDelivery.MonitoredJourney.PreviousCalls?.PreviousCall.Order,
                        PreviousCallsActualArrivalTime = journeyMonitoringDelivery.MonitoredJourney.PreviousCalls == null ? null : DateTimeHelper.GetCurrentMinuteDifferenceOnTimezone(journeyMonitoringDelivery.MonitoredJourney.PreviousCalls.PreviousCall.ActualArrivalTime, timeZone),
                        PreviousCallsActualDepartureTime = journeyMonitoringDelivery.MonitoredJourney.PreviousCalls == null ? null : DateTimeHelper.GetCurrentMinuteDifferenceOnTimezone(journeyMonitoringDelivery.MonitoredJourney.PreviousCalls.PreviousCall.ActualDepartureTime, timeZone),
                        MonitoredCallStopPointRef = journeyMonitoringDelivery.MonitoredJourney.MonitoredCall.StopPointRef,
                        MonitoredCallOrder = journeyMonitoringDelivery.MonitoredJourney.MonitoredCall.Order,
                        MonitoredCallExpectedArrivalTime = DateTimeHelper.GetCurrentMinuteDifferenceOnTimezone(journeyMonitoringDelivery.MonitoredJourney.MonitoredCall.ExpectedArrivalTime, timeZone),
                        MonitoredCallExpectedDepartureTime = DateTimeHelper.GetCurrentMinuteDifferenceOnTimezone(journeyMonitoringDelivery.MonitoredJourney.MonitoredCall.ExpectedDepartureTime, timeZone),
                    }) ?? []
            };
        }

        /// <summary>
        /// Only latitude and longitude are projected, and a null delivery gives both as null.
        /// </summary>
        public static AvmsPayloadFile GenerateGnssLocationDelivery(GnssLocationDelivery gnssLocationDelivery, string fileName, Func<object, string, MemoryStream> writeXml)
        {
            return new AvmsPayloadFile()
            {
                FileName = fileName,
                Category = AvmsPayloadCategory.RealtimeAvmsOutputFile,
                Description = "GNSS Location Delivery",
                PayloadFactory = () => writeXml(gnssLocationDelivery, "GNSS Location Delivery"),
                HashProjection = () => new
                   {
                       Latitude = gnssLocationDelivery?.GnssLocation.Latitude,
                       Longitude = gnssLocationDelivery?.GnssLocation.Longitude,
                   },
            };
        }

        /// <summary>
        /// The delivery and its VehicletoIp part are each guarded with ?., so either being null
        /// leaves the affected fields null. Extensions is projected as the object itself, so
        /// projection equality for that field depends on that type's own Equals.
        /// </summary>
        public static AvmsPayloadFile GenerateVehicleToIpDelivery(VehicleToIpDelivery vehicleToIpDelivery, string fileName, Func<object, string, MemoryStream> writeXml)
        {
            return new AvmsPayloadFile()
            {
                FileName = fileName,
                Category = AvmsPayloadCategory.RealtimeAvmsOutputFile,
                Description = "Vehicle To IP Delivery",
                PayloadFactory = () => writeXml(vehicleToIpDelivery, "Vehicle To IP Delivery"),
                HashProjection = () => new
                    {
                        vehicleToIpDelivery?.Version,
                        vehicleToIpDelivery?.VehicletoIp?.StopRequest,
                        vehicleToIpDelivery?.VehicletoIp?.RecordedAtTime,
                        vehicleToIpDelivery?.VehicletoIp?.Odospeed,
                        vehicleToIpDelivery?.VehicletoIp?.Ododistance,
                        vehicleToIpDelivery?.VehicletoIp?.VehicleType,
                        vehicleToIpDelivery?.VehicletoIp?.VehicleNumber,
                        vehicleToIpDelivery?.VehicletoIp?.RouteId,
                        vehicleToIpDelivery?.Extensions,
                    },
            };
        }

        /// <summary>
        /// Unlike the other methods, this one serializes with writeJson. Its projection comes from
        /// skippedStops and tripId rather than from detourData, so a change to detourData alone
        /// leaves the projection unchanged. Each skipped stop contributes its Sequence and Name,
        /// tagged with the trip id, in the list's own order.
        /// </summary>
        public static AvmsPayloadFile GenerateDetourData(DetourData detourData, IReadOnlyList<Common.DataAccess.Domain.MTGeoCoordinate> skippedStops, string tripId, string fileName, Func<DetourData, MemoryStream> writeJson)
        {
            return new AvmsPayloadFile()
            {
                FileName = fileName,
                Category = AvmsPayloadCategory.RealtimeAvmsOutputFile,
                Description = "Detour",
                PayloadFactory = () => writeJson(detourData),
                HashProjection = () => skippedStops.Select(x => new
                {
                    x.Sequence,
                    x.Name,
                    TripId = tripId,
                }),
            };
        }
    }
}
