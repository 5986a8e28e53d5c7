/*
 * Twelve provider interfaces, each returning one settings object from Get. Every Get takes no
 * arguments except the one on the auto remote update base provider, which takes a main section
 * string.
 */
using Prireto.Evnolia.Domain.Settings;

namespace Prireto.Evnolia.Services.API.Interfaces;

/// <summary>
/// Takes a mainSection string, so the same AutoRemoteUpdateBaseSettings shape can be returned for
/// different sections.
/// </summary>
public interface IAutoRemoteUpdateBaseSettingsProvider
{
    AutoRemoteUpdateBaseSettings Get(string mainSection);
}

public interface IR5AutoRemoteUpdateSettingsProvider
{
    R5AutoRemoteUpdateSettings Get();
}

public interface IAvmsConfigSettingsProvider
{
    AvmsConfigSettings Get();
}

public interface IAvmsTaskDummyDataSettingsProvider
{
    AvmsTaskDummyDataSettings Get();
}

public interface ICctvUploadSettingsProvider
{
    CctvUploadSettings Get();
}

public interface ILRVManagerSettingsProvider
{
    LRVManagerSettings Get();
}

public interface IMaintenanceDashboardSettingsProvider
{
    MaintenanceDashboardSettings Get();
}

public interface IMediaSettingsProvider
{
    MediaSettings Get();
}

public interface IOnboardingInfoSettingsProvider
{
    OnboardingInfoSettings Get();
}

public interface IOperatorInfoSettingsProvider
{
    OperatorInfoSettings Get();
}

public interface ISystemConfigInfoSettingsProvider
{
    SystemConfigInfoSettings Get();
}

public interface IVehicleInfoSettingsProvider
{
    VehicleInfoSettings Get();
}
