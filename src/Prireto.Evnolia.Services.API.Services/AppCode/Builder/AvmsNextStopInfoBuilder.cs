/*
 * Turns an ordered list of stop-monitoring rows for one vehicle into a next-stop summary. The
 * first row becomes the headline stop and destination, and every other row becomes an entry in the
 * upcoming-stops list.
 */
using Prireto.Integration.GTFS.DataAccess.Domain;
using Prireto.Evnolia.Domain.AVMS;

namespace Prireto.Evnolia.Services.API.Services.AppCode.Builder;

public class AvmsNextStopInfoBuilder
{
    private readonly IList<StopMonitoringDto> _dtos;
    private readonly string _vehicleLabel;

    public AvmsNextStopInfoBuilder(IList<StopMonitoringDto> dtos, string vehicleLabel)
    {
        _dtos = dtos;
        _vehicleLabel = vehicleLabel;
    }

    public AvmsNextStopInfo? Build()
    {
        // An empty list yields null instead of a summary, so callers must handle a missing result.
        if (!_dtos.Any())
        {
            return null;
        }

        var first = _dtos.First();

        var avmsNextStop = new AvmsNextStopInfo()
        {
            VehicleLabel = _vehicleLabel,
            DestinationName = first.DestinationStopName,
            NextStopName = first.StopName,
            ExpectedArrivalTime = first.ExpectedArrivalDate,
            ArrivalMin = first.ArrivalMin ?? 0,
            NextStops = _dtos.Except([first]).Select(item => new NextStopInfo()
            {
                StopPointName = item.StopName,
                ExpectedArrivalTime = item.ExpectedArrivalDate,
                ArrivalMin = item.ArrivalMin ?? 0
            }).ToList()
        };

        return avmsNextStop;
    }
}
