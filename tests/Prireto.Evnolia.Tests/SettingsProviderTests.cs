using Prireto.Evnolia.Domain.Enumerations;
using Prireto.Evnolia.Services.API.Interfaces;

namespace Prireto.Evnolia.Tests;

[Collection(HostCollection.Name)]
public class SettingsProviderTests(HostFixture host)
{
    [Fact]
    public void Providers_read_their_sections_from_appsettings()
    {
        var operatorInfo = host.Get<IOperatorInfoSettingsProvider>().Get();
        Assert.Equal("VIA", operatorInfo.Key);
        Assert.Equal(1, operatorInfo.DefaultAssetTypeId);
        Assert.Equal(OnlineCheckMechanism.All, operatorInfo.OnlineCheck.Mechanisms);
        Assert.Equal(OnlineCheckMatch.Any, operatorInfo.OnlineCheck.Match);

        Assert.Equal(5, host.Get<IVehicleInfoSettingsProvider>().Get().R5Slot);
        Assert.Equal(3, host.Get<ICctvUploadSettingsProvider>().Get().MaxRetriedRequest);
        Assert.Equal(30, host.Get<IMaintenanceDashboardSettingsProvider>().Get().BuildDashboardInterval);
        Assert.Contains("video/mp4", host.Get<IMediaSettingsProvider>().Get().AllowedFileMimeTypes);
        Assert.Equal("R5 IP", host.Get<IOnboardingInfoSettingsProvider>().Get().R5IpAddressColumnName);
        Assert.Equal("Fleet Ids", host.Get<ISystemConfigInfoSettingsProvider>().Get().FleetIdsColumnName);
        Assert.Equal("http://127.0.0.1:8089", host.Get<ILRVManagerSettingsProvider>().Get().BaseUrl);
        Assert.Equal(60, host.Get<IAvmsTaskDummyDataSettingsProvider>().Get().WaitingSecond);
        Assert.True(host.Get<IAvmsConfigSettingsProvider>().Get().UseGtfsAsSource);
    }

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
