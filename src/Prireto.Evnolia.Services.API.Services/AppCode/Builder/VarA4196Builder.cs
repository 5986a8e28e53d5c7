using System.Collections.Generic;
using System.Linq;
using Prireto.Integration.GTFS.DataAccess.Domain;
using Prireto.Evnolia.Domain.AVMS;

namespace Prireto.Evnolia.Services.API.Services.AppCode.Builder;

public class VarA4196Builder(IList<StopMonitoringDto> dtos)
{
    public VarA4196 Build()
    {
        if (dtos.Count > 0)
        {
            var firstDto = dtos.First();
            var list = new VarA4196
            {
                RouteShortName = firstDto.RouteShortName,
                RouteColor = firstDto.RouteColor,
                CurrentStopName = firstDto.StopName,
                Arrival = new Arrival
                {
                    StopPointName = firstDto.DestinationStopName
                }
            };

            var stopPoints = dtos.Except(new[] { firstDto }).Select(dto => new VarA4196StopData
            {
                StopPointName = dto.StopName,
                ArrivalTime = dto.ArrivalMin.GetValueOrDefault()
            }).ToList();

            list.StopPoints = stopPoints;

            return list;
        }

        return null;
    }
}
