namespace Prireto.Evnolia.Domain.Config;

/// <summary>A plan of configuration updates for devices: the shell commands run on each device, in order.</summary>
public class DeviceUpdatePlan
{
    public long Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public List<string> Commands { get; set; } = [];
}

/// <summary>A device a command is sent to, over SSH.</summary>
public class DeviceCommandRequestTarget
{
    public string DeviceId { get; set; } = string.Empty;
    public string IpAddress { get; set; } = string.Empty;
    public string UserName { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
}

/// <summary>An update plan to run on one device; queued as JSON job data.</summary>
public record DeviceConfigUpdateTaskData(DeviceUpdatePlan DeviceUpdatePlan, DeviceCommandRequestTarget Target);

/// <summary>A request for the information of a device (what <see cref="Command"/> prints); queued as JSON job data.</summary>
public class DeviceInfoRequestTaskData
{
    public DeviceCommandRequestTarget Target { get; set; } = new();
    public string Command { get; set; } = string.Empty;
}

/// <summary>How an update plan went on a device.</summary>
public class DeviceUpdateResult
{
    public long Id { get; set; }
    public long PlanId { get; set; }
    public string DeviceId { get; set; } = string.Empty;
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    public DateTime ExecutedAt { get; set; }
}

/// <summary>The last information a device gave.</summary>
public class DeviceInfo
{
    public string DeviceId { get; set; } = string.Empty;
    public string Info { get; set; } = string.Empty;
    public DateTime RequestedAt { get; set; }
}
