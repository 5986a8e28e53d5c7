/*
 * R1 update settings, built as a copy of the shared base settings.
 */
namespace Prireto.Evnolia.Domain.Settings;

public class R1AutoRemoteUpdateSettings : AutoRemoteUpdateBaseSettings
{
    public R1AutoRemoteUpdateSettings(AutoRemoteUpdateBaseSettings baseSettings) : base(baseSettings)
    {
    }
}
