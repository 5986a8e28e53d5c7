/*
 * Connection and playback settings for one AVMS target device, with a list of next-stop
 * text-to-speech entries that each pair a pre-text with a language.
 */
namespace Prireto.Evnolia.Services.API.Domain;

/// <summary>A display that receives AVMS payloads, as configured or built from its display configuration.</summary>
public class AvmsDeviceTaskData
{
    public string OperatorKey { get; set; } = string.Empty;
    public string VehicleLabel { get; set; } = string.Empty;
    public string TargetDeviceUserName { get; set; } = string.Empty;
    public string TargetDeviceIp { get; set; } = string.Empty;
    public string WorkingDir { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public bool IsVehicleOnRoute { get; set; }
    public bool PlayNextStopTts { get; set; }
    /// <summary>
    /// Starts empty, and PlayNextStopTts is a separate flag, so the flag can be true while the list
    /// is empty.
    /// </summary>
    public IList<AvmsNextStopTtsConfig> NextStopTtsData { get; set; } = [];
}

public class AvmsNextStopTtsConfig
{
    public string PreText { get; set; } = string.Empty;
    public string Language { get; set; } = string.Empty;
}
