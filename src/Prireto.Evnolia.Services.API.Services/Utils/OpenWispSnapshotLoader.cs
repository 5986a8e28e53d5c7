/*
 * Loads the OpenWisp device list, gated by two conditions: a service instance must be given and
 * OpenWispSwitch must report the background service enabled. A disabled switch, a missing service
 * or an unsuccessful response yields a new empty result. A stale snapshot is logged as a warning
 * but still returned.
 */
using Prireto.Integration.OpenWisp.Services.API.Domain;
using Prireto.Integration.OpenWisp.Services.API.Interfaces;
using Prireto.Integration.OpenWisp.Services.Utils;
using Microsoft.Extensions.Logging;

namespace Prireto.Evnolia.Services.API.Services.Utils;

internal static class OpenWispSnapshotLoader
{
    public static bool IsEnabled(IOpenWispApiServices? openWispApiServices) =>
        openWispApiServices is not null && OpenWispSwitch.IsBackgroundServiceEnabled();

    /// <summary>
    /// Returns an empty result when OpenWisp is disabled, null, or on error.
    /// </summary>
    public static async Task<OpenWispDeviceListResult> LoadAsync(
        IOpenWispApiServices? openWispApiServices,
        ILogger logger)
    {
        if (!IsEnabled(openWispApiServices))
        {
            return new OpenWispDeviceListResult();
        }

        // The null-forgiving operator rests on IsEnabled above having checked the instance.
        var response = await openWispApiServices!.GetDevicesAsync();
        if (!response.IsSuccess)
        {
            logger.LogWarning("OpenWispSnapshotLoader.LoadAsync - failed to load devices [{errorMessage}]", response.Message);
            return new OpenWispDeviceListResult();
        }

        if (response.Value.IsStale)
        {
            logger.LogWarning("OpenWispSnapshotLoader.LoadAsync - snapshot is stale, lastCheckedUtc=[{lastCheckedUtc:O}], deviceCount=[{deviceCount}]",
                response.Value.LastCheckedUtc,
                response.Value.Count);
        }

        return response.Value;
    }
}
