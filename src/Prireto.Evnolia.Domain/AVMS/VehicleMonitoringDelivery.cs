/*
 * Models a vehicle monitoring message: a version and one vehicle activity tying a journey pattern
 * to its progress between stops, that is the current call reference (the same MonitoredCallRef
 * type the pattern message uses), a link distance and an optional previous call reference.
 */
namespace Prireto.Evnolia.Domain.AVMS;

public class VehicleMonitoringDelivery
{
    public string version { get; set; } = string.Empty;
    public VehicleActivity VehicleActivity { get; set; } = null!;
}

public class VehicleActivity
{
    public long ItemIdentifier { get; set; }
    public string JourneyPatternRef { get; set; } = string.Empty;
    public DateTimeOffset RecordedAtTime { get; set; }
    public ProgressBetweenStops ProgressBetweenStops { get; set; } = null!;
}

public class ProgressBetweenStops
{
    public MonitoredCallRef MonitoredCallRef { get; set; } = null!;
    public double LinkDistance { get; set; }
    public PreviousCallRef? PreviousCallRef { get; set; }
}

public class PreviousCallRef
{
    public string StopPointRef { get; set; } = string.Empty;
    public int Order { get; set; }
}
