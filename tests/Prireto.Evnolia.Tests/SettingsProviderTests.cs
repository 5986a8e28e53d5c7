/*
 * Reads remote update settings from the host's configuration: the R5 provider returns its values
 * combined with the base section, and the base provider loads the R1 section when given its name.
 */
using Prireto.Evnolia.Services.API.Interfaces;

namespace Prireto.Evnolia.Tests;

[Collection(HostCollection.Name)]
public class SettingsProviderTests(HostFixture host)
{
    [Fact]
    public void Remote_update_settings_combine_the_base_section_with_their_own()
    {
        var r5 = host.Get<IR5AutoRemoteUpdateSettingsProvider>().Get();
        Assert.True(r5.OnlySleepVehicle);
        Assert.Equal("5.0.0", r5.Version);
        Assert.True(r5.FileNames["r5-update.tar.gz"]);
        Assert.False(r5.FileNames["r5-config.json"]);
        Assert.Equal("reboot", Assert.Single(r5.InstallCommands).AdditionalCommand);

        var r1 = host.Get<IAutoRemoteUpdateBaseSettingsProvider>().Get("R1AutoRemoteUpdateSettings");
        Assert.Equal("1.0.0", r1.Version);
        Assert.Equal("mkdir -p /tmp/update", r1.PrepareCommands["Create folder"]);
    }
}
