/*
 * Records equipment details on an EquipmentConfiguration. MCU system settings overwrite its serial
 * number, firmware and software versions and its company, location and position ids. CPU
 * application info appends one InstalledSoftware entry per reported application, with versions
 * ordered numerically part by part rather than as plain text.
 */
using Prireto.Common.Core.Extensions;
using Prireto.Integration.MQTT.Domain.Cpu;
using Prireto.Integration.MQTT.Domain.Mcu;
using Prireto.Evnolia.Domain.Config;

namespace Prireto.Evnolia.Services.API.Services.Extensions;

internal static class EquipmentConfigurationExtensions
{
    public static void UpdateFrom(this EquipmentConfiguration thisItem, McuSystemSettings source)
    {
        thisItem.DpmSerialNo = source.DpmSerial;
        thisItem.McuFWVwersion = source.McuFWVwersion;
        thisItem.CpuSWversion = source.CpuSWversion;
        thisItem.FpgaFWversion = source.FpgaFWversion;
        thisItem.WebserverVersion = source.WebserverVersion;
        thisItem.CompanyId = source.CompanyId;
        thisItem.LocationId = source.LocationId;
        thisItem.PositionId = source.PositionId;
    }

    public static void UpdateFrom(this EquipmentConfiguration thisItem, CpuApplicationInfo source)
    {
        foreach (var application in source.Applications)
        {
            // Picks the highest version by its padded key, so "1.10" beats "1.9" (part
            // "0000000010" against "0000000009"), where plain string order would pick "1.9"; with
            // no versions it yields null, stored as an empty string below.
            var latestVersion = application.Versions.MaxBy(VersionKey);


            var installedSoftware = new InstalledSoftware
            {
                DeployedName = application.Name,
                DeployedVersion = latestVersion ?? string.Empty,
                DeployedVersions = application.Versions.OrderBy(VersionKey).ToList().ToCsvString(),
                DeployedLocation = application.Location
            };
            // Entries are only appended, never replaced, so calling this twice with the same info
            // lists each application twice.
            thisItem.InstalledSoftware.Add(installedSoftware);
        }
    }

    public static void UpdateFrom(this EquipmentConfiguration thisItem, IList<SoftwareProduct> source)
    {
    }

    /// <summary>The version with each dot-separated part padded to a common width, so versions compare part by part as numbers.</summary>
    private static string VersionKey(string version) =>
        string.Join('.', version.Split('.').Select(part => part.PadLeft(10, '0')));
}
