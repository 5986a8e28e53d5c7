/*
 * Holds settings for automatic remote updates: a source URL, a logs directory, a version and two
 * command timeouts. It also holds file names, preparation commands by key and an ordered list of
 * install commands. R5AutoRemoteUpdateSettings extends them with OnlySleepVehicle.
 */
namespace Prireto.Evnolia.Domain.Settings;

public class AutoRemoteUpdateBaseSettings
{
    public AutoRemoteUpdateBaseSettings()
    {
    }

    /// <summary>
    /// Copies every property by assignment, so the dictionaries and list are shared with other
    /// rather than duplicated. A new property must be added here, or derived copies get its
    /// default.
    /// </summary>
    public AutoRemoteUpdateBaseSettings(AutoRemoteUpdateBaseSettings other)
    {
        BaseSourceUrl = other.BaseSourceUrl;
        LogsDirectory = other.LogsDirectory;
        Version = other.Version;
        CommandTimeoutSeconds = other.CommandTimeoutSeconds;
        CommandIdleTimeoutSeconds = other.CommandIdleTimeoutSeconds;
        FileNames = other.FileNames;
        PrepareCommands = other.PrepareCommands;
        InstallCommands = other.InstallCommands;
    }

    public string BaseSourceUrl { get; set; } = string.Empty;
    public string LogsDirectory { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    public int CommandTimeoutSeconds { get; set; }
    public int CommandIdleTimeoutSeconds { get; set; }
    public IDictionary<string, bool> FileNames { get; set; } = new Dictionary<string, bool>();
    public IDictionary<string, string> PrepareCommands { get; set; } = new Dictionary<string, string>();
    public IList<AutomationCommand> InstallCommands { get; set; } = [];
}

public class R5AutoRemoteUpdateSettings : AutoRemoteUpdateBaseSettings
{
    /// <summary>
    /// OnlySleepVehicle is not taken from the base settings and starts as false.
    /// </summary>
    public R5AutoRemoteUpdateSettings(AutoRemoteUpdateBaseSettings baseSettings) : base(baseSettings)
    {
    }

    public bool OnlySleepVehicle { get; set; }
}

public class AutomationCommand
{
    public string CommandName { get; set; } = string.Empty;
    public string Command { get; set; } = string.Empty;
    public string? ExpectedResult { get; set; }
    public string? AdditionalCommand { get; set; }
    public string? SuccessCommand { get; set; }
}
