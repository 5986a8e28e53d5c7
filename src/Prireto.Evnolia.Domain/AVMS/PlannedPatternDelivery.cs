/*
 * Models a planned pattern message: a version and one planned pattern that ties a pattern to its
 * vehicle journey, route, line and direction references, public line labels, origin and
 * destination names, and a list of stops, each with a name, a stop reference and an Order value.
 */
namespace Prireto.Evnolia.Domain.AVMS;

public class PlannedPatternDelivery
{
    public string version { get; set; } = string.Empty;
    public PlannedPattern PlannedPattern { get; set; } = null!;
}

public class PlannedPattern
{
    public DateTimeOffset RecordedAtTime { get; set; }
    public string PatternRef { get; set; } = string.Empty;
    public string VehicleJourneyRef { get; set; } = string.Empty;
    public string RouteRef { get; set; } = string.Empty;
    public string LineRef { get; set; } = string.Empty;
    public string PublishedLineLabel { get; set; } = string.Empty;
    public string PublishedTtsLineLabel { get; set; } = string.Empty;
    public string DirectionRef { get; set; } = string.Empty;
    public string ExternalLineRef { get; set; } = string.Empty;
    public string OriginName { get; set; } = string.Empty;
    public string DestinationName { get; set; } = string.Empty;
    public List<PatternStop> PatternStops { get; set; } = [];
}

public class PatternStop
{
    public string StopPointName { get; set; } = string.Empty;
    /// <summary>
    /// Platform code and name are nullable, unlike the other stop fields, which default to empty
    /// strings.
    /// </summary>
    public string? StopPointPlatformCode { get; set; }
    public string? StopPointPlatformName { get; set; }
    public string StopPointRef { get; set; } = string.Empty;
    public int Order { get; set; }
}
