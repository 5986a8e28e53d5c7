using Prireto.Common.Core.Configuration;
using Prireto.Evnolia.Domain.Asset;
using Prireto.Evnolia.Services.API.Domain;

namespace Prireto.Evnolia.Services.API.Services.Extensions;

public static class DisplayConfigurationExtensions
{
    /// <summary>
    /// The displays of a vehicle by monitor name ("mon-1", "mon-2", ..., as the heartbeats and OpenWisp name them):
    /// the part of the display name ("OPERATOR-VEHICLE-1") after its last '-' is the monitor index.
    /// </summary>
    public static IDictionary<string, DisplayConfiguration> ToMonitors(this IEnumerable<DisplayConfiguration> thisItem)
    {
        // A name without '-' yields the whole name as index; a name ending in '-' yields an empty
        // index and is dropped. Numeric indexes sort first by value, the rest after them by text.
        var monitors = thisItem
            .Where(item => !string.IsNullOrWhiteSpace(item.DisplayName))
            .Select(item => (MonitorIndex: item.DisplayName[(item.DisplayName.LastIndexOf('-') + 1)..].Trim(), Item: item))
            .Where(x => x.MonitorIndex.Length > 0)
            .OrderBy(x => int.TryParse(x.MonitorIndex, out var index) ? index : int.MaxValue)
            .ThenBy(x => x.MonitorIndex, StringComparer.OrdinalIgnoreCase);

        var result = new Dictionary<string, DisplayConfiguration>(StringComparer.OrdinalIgnoreCase);
        foreach (var (monitorIndex, item) in monitors)
        {
            // When two displays share an index, the later one in sort order wins, e.g. two names
            // ending "-2" leave the second in input order under "mon-2"; "-01" and "-1" give
            // separate keys.
            result[$"mon-{monitorIndex}".ToLowerInvariant()] = item;
        }

        return result;
    }

    /// <summary>The AVMS push task of a display: the display name is the device's user name, the vehicle its label.</summary>
    public static AvmsDeviceTaskData ToAvmsDeviceTask(this DisplayConfiguration thisItem, string operatorKey, string password)
    {
        return new AvmsDeviceTaskData
        {
            OperatorKey = operatorKey,
            VehicleLabel = thisItem.VehicleId,
            TargetDeviceUserName = thisItem.DisplayName,
            WorkingDir = ConfigurationHelper.GetStringValue("Application", "WorkingDirectory"),
            Password = password
        };
    }
}
