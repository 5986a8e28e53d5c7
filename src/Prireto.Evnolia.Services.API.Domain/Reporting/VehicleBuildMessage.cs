/*
 * A message for the report, built through two factories that fix the level as "Error" or "Warning"
 * and pass the vehicle's id, number and name and the text on to one shared builder.
 */
namespace Prireto.Evnolia.Services.API.Domain.Reporting;

/// <summary>A problem found while building the equipment status report for a vehicle.</summary>
public class VehicleBuildMessage
{
    public string Level { get; set; } = string.Empty;
    public string VehicleId { get; set; } = string.Empty;
    public string VehicleNo { get; set; } = string.Empty;
    public string VehicleName { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;

    public static VehicleBuildMessage Error(string vehicleId, string vehicleNo, string vehicleName, string message) =>
        Create("Error", vehicleId, vehicleNo, vehicleName, message);

    public static VehicleBuildMessage Warning(string vehicleId, string vehicleNo, string vehicleName, string message) =>
        Create("Warning", vehicleId, vehicleNo, vehicleName, message);

    /// <summary>
    /// Shared by both factories, so the level strings are written in one place; for example,
    /// Warning("7", "101", "Tram 101", "no tunnel") yields Level "Warning" with those four values.
    /// </summary>
    private static VehicleBuildMessage Create(string level, string vehicleId, string vehicleNo, string vehicleName, string message) => new()
    {
        Level = level,
        VehicleId = vehicleId,
        VehicleNo = vehicleNo,
        VehicleName = vehicleName,
        Message = message
    };
}
