/*
 * Models a journey monitoring message: a version string and one monitored journey, which links a
 * pattern and journey reference to the vehicle's current call, an optional previous call and a
 * list of onward calls. Each call carries an Order value and non-nullable planned times, while
 * expected or actual times, distance from stop and the journey delay are nullable and may be
 * absent.
 */
namespace Prireto.Evnolia.Domain.AVMS;

public class JourneyMonitoringDelivery
{
    public MonitoredJourney MonitoredJourney { get; set; } = null!;
    public string version { get; set; } = string.Empty;
}

public class MonitoredJourney
{
    public long ItemIdentifier { get; set; }
    public DateTimeOffset RecordedAtTime { get; set; }
    public string PatternRef { get; set; } = string.Empty;
    public string JourneyRef { get; set; } = string.Empty;
    public int? Delay { get; set; }
    public DateTimeOffset? OriginPlannedDepartureTime { get; set; }
    public DateTimeOffset? DestinationPlannedArrivalTime { get; set; }
    /// <summary>
    /// Declared non-nullable but starts null, so reading it before a value is assigned throws a
    /// NullReferenceException.
    /// </summary>
    public MonitoredCall MonitoredCall { get; set; } = null!;
    public Extensions? Extensions { get; set; }
    /// <summary>
    /// Holds at most one previous call, wrapped in its own object, and may itself be null.
    /// </summary>
    public PreviousCalls? PreviousCalls { get; set; }
    public List<OnwardCall> OnwardCalls { get; set; } = [];
}

public class MonitoredCall
{
    public string StopPointRef { get; set; } = string.Empty;
    public int Order { get; set; }
    public double? DistanceFromStop { get; set; }
    public DateTimeOffset PlannedArrivalTime { get; set; }
    public DateTimeOffset PlannedDepartureTime { get; set; }
    public DateTimeOffset? ExpectedArrivalTime { get; set; }
    public DateTimeOffset? ExpectedDepartureTime { get; set; }
    public bool VehicleAtStop { get; set; }
}

public class OnwardCall
{
    public string StopPointRef { get; set; } = string.Empty;
    public int Order { get; set; }
    public double? DistanceFromStop { get; set; }
    public DateTimeOffset PlannedArrivalTime { get; set; }
    public DateTimeOffset PlannedDepartureTime { get; set; }
    public DateTimeOffset? ExpectedArrivalTime { get; set; }
    public DateTimeOffset? ExpectedDepartureTime { get; set; }
}

public class PreviousCalls
{
    public PreviousCall PreviousCall { get; set; } = null!;
}

public class PreviousCall
{
    public string StopPointRef { get; set; } = string.Empty;
    public int Order { get; set; }
    public DateTimeOffset? ActualDepartureTime { get; set; }
    public DateTimeOffset? ActualArrivalTime { get; set; }
}
