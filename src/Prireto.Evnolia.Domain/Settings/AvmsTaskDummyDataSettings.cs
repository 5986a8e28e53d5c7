/*
 * Dummy-data settings: a count, an optional WaitingSecond, and optional vehicles, each with an
 * operator, label, device login and working directory.
 */
namespace Prireto.Evnolia.Domain.Settings;

public class AvmsTaskDummyDataSettings
{
    public int TotalDummyData { get; set; }
    public int? WaitingSecond { get; set; }
    public List<AvmsTaskDummyDataVehicle>? VehicleList { get; set; }
}

public class AvmsTaskDummyDataVehicle
{
    public string? OperatorKey { get; set; }
    public string? VehicleLabel { get; set; }
    public string? TargetDeviceUserName { get; set; }
    public string? TargetDeviceIp { get; set; }
    public string? WorkingDir { get; set; }
    public string? Password { get; set; }
}
