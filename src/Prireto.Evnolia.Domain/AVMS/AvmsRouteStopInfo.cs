/*
 * Data holders for what a display shows of a route: its short name and colour, the current stop,
 * the arrival and the stop points with their arrival times.
 */
namespace Prireto.Evnolia.Domain.AVMS;

public class AvmsRouteStopInfo
{
    public string RouteShortName { get; set; } = string.Empty;
    public string RouteColor { get; set; } = string.Empty;
    public string CurrentStopName { get; set; } = string.Empty;
    /// <summary>
    /// Starts as null despite the non-nullable type, so it must be set before use.
    /// </summary>
    public Arrival Arrival { get; set; } = null!;
    public List<RouteStopInfo> StopPoints { get; set; } = [];
}

public class Arrival
{
    public string StopPointName { get; set; } = string.Empty;
}

public class RouteStopInfo
{
    public string StopPointName { get; set; } = string.Empty;
    public int ArrivalTime { get; set; }
}
