// Stand-in for the maker's library Prireto.Integration.OpenWisp (not served by any registry): whether the OpenWisp background service is switched on
// (setting OpenWispServiceSettings:BackgroundServiceEnabled, off when missing).
using Prireto.Common.Core.Configuration;

namespace Prireto.Integration.OpenWisp.Services.Utils;

public static class OpenWispSwitch
{
    public static bool IsBackgroundServiceEnabled() =>
        ConfigurationHelper.GetBooleanValue("OpenWispServiceSettings", "BackgroundServiceEnabled");
}
