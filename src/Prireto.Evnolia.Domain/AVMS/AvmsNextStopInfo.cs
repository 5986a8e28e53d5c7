/*
 * Holds what a next-stop display shows for one vehicle: its label, destination and next stop name,
 * plus a list of further stops, each with a nullable expected arrival time and an ArrivalMin
 * value.
 */
namespace Prireto.Evnolia.Domain.AVMS;

public class AvmsNextStopInfo
{
    public string VehicleLabel { get; set; } = string.Empty;
    public string DestinationName { get; set; } = string.Empty;
    public string NextStopName { get; set; } = string.Empty;
    public DateTimeOffset? ExpectedArrivalTime { get; set; }
    public int ArrivalMin { get; set; }
    public List<NextStopInfo> NextStops { get; set; } = [];
}

public class NextStopInfo
{
    public string StopPointName { get; set; } = string.Empty;
    public DateTimeOffset? ExpectedArrivalTime { get; set; }
    public int ArrivalMin { get; set; }
}
