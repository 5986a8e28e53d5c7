/*
 * Pairs a route coordinate string with a list of named stops, each with its own coordinate string.
 */
namespace Prireto.Evnolia.Domain.AVMS;

public class MapData
{
    public string VecCoordinate { get; set; } = string.Empty;
    public List<StopPoint> StopPoint { get; set; } = [];
}

public class StopPoint
{
    public string StopPointName { get; set; } = string.Empty;
    public string StopCoordinate { get; set; } = string.Empty;
}
