// Stand-in for the maker's library Prireto.Integration.OpenWisp (not served by any registry): the last snapshot of OpenWisp's devices.
using Prireto.Common.Core;
using Prireto.Integration.OpenWisp.Services.API.Domain;
using Prireto.Integration.OpenWisp.Services.API.Interfaces;
using Prireto.Integration.OpenWisp.Services.Domain;
using Prireto.Integration.OpenWisp.Services.Interfaces;

namespace Prireto.Integration.OpenWisp.Services.API.Services;

/// <summary>Holds the devices of the refresh's last good load; stale when that load is older than three refresh
/// intervals (or none has succeeded yet).</summary>
public class OpenWispApiServices : IOpenWispApiServices
{
    private readonly TimeSpan _staleAfter;
    private OpenWispDeviceListResult _snapshot = new();

    public OpenWispApiServices(IOpenWispServicesSettingsProvider settingsProvider)
    {
        _staleAfter = TimeSpan.FromSeconds(3 * settingsProvider.Get().RefreshIntervalSeconds);
    }

    public void Replace(IList<OpenWispDevice> devices) =>
        _snapshot = new OpenWispDeviceListResult { Devices = devices, LastCheckedUtc = DateTime.UtcNow };

    public Task<Response<OpenWispDeviceListResult>> GetDevicesAsync()
    {
        var snapshot = _snapshot;
        return Task.FromResult(Response<OpenWispDeviceListResult>.Success(new OpenWispDeviceListResult
        {
            Devices = snapshot.Devices,
            LastCheckedUtc = snapshot.LastCheckedUtc,
            IsStale = snapshot.LastCheckedUtc is not { } lastCheckedUtc || DateTime.UtcNow - lastCheckedUtc > _staleAfter
        }, method: nameof(GetDevicesAsync)));
    }
}
