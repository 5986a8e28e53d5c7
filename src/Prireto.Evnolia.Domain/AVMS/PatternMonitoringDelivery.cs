/*
 * Models a pattern monitoring message: a version and one monitored pattern that names the current
 * call by stop reference and Order, with a VehicleAtStop flag, plus onward calls given only as
 * stop reference and Order pairs.
 */
namespace Prireto.Evnolia.Domain.AVMS;

public class PatternMonitoringDelivery
{
    public MonitoredPattern MonitoredPattern { get; set; } = null!;
    public string version { get; set; } = string.Empty;
}

public class MonitoredPattern
{
    public long ItemIdentifier { get; set; }
    public DateTimeOffset RecordedAtTime { get; set; }
    public string PatternRef { get; set; } = string.Empty;
    public List<OnwardCallRef> OnwardCalls { get; set; } = [];
    public MonitoredCallRef MonitoredCallRef { get; set; } = null!;
}

public class OnwardCallRef
{
    public string StopPointRef { get; set; } = string.Empty;
    public int Order { get; set; }
}

public class MonitoredCallRef
{
    public string StopPointRef { get; set; } = string.Empty;
    public int Order { get; set; }
    public bool VehicleAtStop { get; set; }
}
