/*
 * Turns an ordered list of stop-monitoring records for one vehicle into a route summary. The first
 * record supplies the route name, colour, current stop and destination, and each later record
 * becomes a stop point with its arrival minutes. An empty list gives null.
 */
using System.Collections.Generic;
using System.Linq;
using Prireto.Integration.GTFS.DataAccess.Domain;
using Prireto.Evnolia.Domain.AVMS;

namespace Prireto.Evnolia.Services.API.Services.AppCode.Builder;

public class AvmsRouteStopInfoBuilder(IList<StopMonitoringDto> dtos)
{
    public AvmsRouteStopInfo Build()
    {
        if (dtos.Count > 0)
        {
            var firstDto = dtos.First();
            var routeStopInfo = new AvmsRouteStopInfo
            {
                RouteShortName = firstDto.RouteShortName,
                RouteColor = firstDto.RouteColor,
                CurrentStopName = firstDto.StopName,
                Arrival = new Arrival
                {
                    StopPointName = firstDto.DestinationStopName
                }
            };

            // Except is a LINQ set operation: besides dropping the first record, it drops later
            // records equal to it and collapses duplicates. A missing ArrivalMin becomes 0.
            var stopPoints = dtos.Except(new[] { firstDto }).Select(dto => new RouteStopInfo
            {
                StopPointName = dto.StopName,
                ArrivalTime = dto.ArrivalMin.GetValueOrDefault()
            }).ToList();

            routeStopInfo.StopPoints = stopPoints;

            return routeStopInfo;
        }

        return null;
    }
}
