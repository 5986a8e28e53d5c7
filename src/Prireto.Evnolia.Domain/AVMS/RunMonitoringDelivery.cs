/*
 * Models a run monitoring message: a version and one run state recording the block reference, the
 * current run's state, pattern run type, journey pattern and vehicle journey references, and a
 * nullable driver id held in its extensions.
 */
namespace Prireto.Evnolia.Domain.AVMS;

public class RunMonitoringDelivery
{
    public MonitoredRunState MonitoredRunState { get; set; } = null!;
    public string version { get; set; } = string.Empty;
}

public class MonitoredRunState
{
    public DateTimeOffset RecordedAtTime { get; set; }
    public long MonitoredBlockRef { get; set; }
    public CurrentRunInfo CurrentRunInfo { get; set; } = null!;
    public MonitoredRunStateExtensions Extensions { get; set; } = null!;
}

public class CurrentRunInfo
{
    public string RunState { get; set; } = string.Empty;
    public string PatternRunType { get; set; } = string.Empty;
    public string JourneyPatternRef { get; set; } = string.Empty;
    public string VehicleJourneyRef { get; set; } = string.Empty;
}

public class MonitoredRunStateExtensions
{
    public string? DriverId { get; set; }
}
