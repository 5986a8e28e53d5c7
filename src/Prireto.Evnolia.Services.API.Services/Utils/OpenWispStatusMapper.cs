/*
 * Reads vehicle and monitor numbers out of OpenWisp device names split on '-': the second segment
 * is the vehicle number, and a non-empty third segment marks a monitor. The two Build maps fold
 * devices sharing a key by OR, so one online device makes the key online. IsMonitor keeps vehicle
 * devices and monitor devices apart, while the known-vehicle set counts both.
 */
using Prireto.Integration.OpenWisp.Services.Domain;

namespace Prireto.Evnolia.Services.API.Services.Utils;

public static class OpenWispStatusMapper
{
    /// <summary>
    /// Maps OpenWisp devices (e.g. "001-15-2624") to online status by BusNo (vehicleNo).
    /// Multiple devices for a vehicle are OR'd together.
    /// </summary>
    public static IDictionary<string, bool> BuildR5OnlineByVehicleNo(IList<OpenWispDevice> devices)
    {
        var onlineByVehicle = new Dictionary<string, bool>();

        foreach (var device in devices)
        {
            var vehicleNo = GetVehicleNo(device.Name);
            // A name like "001-15" counts toward vehicle "15"; any name with a non-empty third
            // segment is left to BuildOnlineByMonitor.
            if (string.IsNullOrEmpty(vehicleNo) || IsMonitor(device.Name))
            {
                continue;
            }

            onlineByVehicle[vehicleNo] = onlineByVehicle.TryGetValue(vehicleNo, out var existing)
                ? existing || device.IsOnline
                : device.IsOnline;
        }

        return onlineByVehicle;
    }

    /// <summary>
    /// Maps OpenWisp monitor devices (e.g. "003-1-2") to online status by BusNo and monitor name (e.g. "mon-2").
    /// </summary>
    public static IDictionary<(string VehicleNo, string MonitorName), bool> BuildOnlineByMonitor(IList<OpenWispDevice> devices)
    {
        var onlineByMonitor = new Dictionary<(string VehicleNo, string MonitorName), bool>();

        foreach (var device in devices)
        {
            var vehicleNo = GetVehicleNo(device.Name);
            var monitorIndex = GetMonitorIndex(device.Name);
            if (string.IsNullOrEmpty(vehicleNo) || string.IsNullOrEmpty(monitorIndex))
            {
                continue;
            }

            // "003-1-2" becomes the key ("1", "mon-2").
            var key = (vehicleNo, BuildMonitorName(monitorIndex));
            onlineByMonitor[key] = onlineByMonitor.TryGetValue(key, out var existing)
                ? existing || device.IsOnline
                : device.IsOnline;
        }

        return onlineByMonitor;
    }

    public static ISet<string> BuildKnownVehicleNos(IList<OpenWispDevice> devices) =>
        devices
            .Select(d => GetVehicleNo(d.Name))
            .Where(v => !string.IsNullOrEmpty(v))
            .ToHashSet()!;

    public static string GetVehicleNo(string deviceName) =>
        GetSegment(deviceName, 1);

    public static string GetMonitorIndex(string deviceName) =>
        GetSegment(deviceName, 2);

    public static bool IsMonitor(string deviceName) =>
        !string.IsNullOrEmpty(GetMonitorIndex(deviceName));

    public static string BuildMonitorName(string monitorIndex) =>
        $"mon-{monitorIndex}";

    private static string GetSegment(string deviceName, int segmentIndex)
    {
        if (string.IsNullOrWhiteSpace(deviceName))
        {
            return string.Empty;
        }

        // Only the whole name is trimmed; segments keep inner spaces, so "001- 15" yields " 15".
        // An empty segment, as in "001--2", gives an empty vehicle number, which callers skip.
        var segments = deviceName.Trim().Split('-');
        return segments.Length <= segmentIndex
            ? string.Empty
            : segments[segmentIndex];
    }
}
