namespace Prireto.Evnolia.Domain.Config;

/// <summary>A plan of configuration updates for devices.</summary>
public class DeviceUpdatePlan
{
}

/// <summary>A device a command is sent to.</summary>
public class DeviceCommandRequestTarget
{
}

/// <summary>An update plan to run on one device; queued as JSON job data.</summary>
public record DeviceConfigUpdateTaskData(DeviceUpdatePlan DeviceUpdatePlan, DeviceCommandRequestTarget Target);

/// <summary>A request for the information of a device; queued as JSON job data.</summary>
public class DeviceInfoRequestTaskData
{
}
