/*
 * Locates the onboarding sheet by file, sheet and header row, and names one column for each of the
 * ten fields of VehicleOnboardingData. It also holds the repeat interval for the update.
 */
namespace Prireto.Evnolia.Domain.Settings;

public class OnboardingInfoSettings
{
    public int RepeatUpdateIntervalMinute { get; set; }
    public string FileName { get; set; } = string.Empty;
    public string SheetName { get; set; } = string.Empty;
    /// <summary>
    /// This is an int that stays 0 when the setting is absent.
    /// </summary>
    public int HeaderRowNumber { get; set; }
    public string VehicleIdColumnName { get; set; } = string.Empty;
    public string DateColumnName { get; set; } = string.Empty;
    public string DepoColumnName { get; set; } = string.Empty;
    public string ValidatorOkColumnName { get; set; } = string.Empty;
    public string ValidatorNokColumnName { get; set; } = string.Empty;
    public string R5PackageVersionColumnName { get; set; } = string.Empty;
    public string R5IpAddressColumnName { get; set; } = string.Empty;
    public string R1PackageVersionColumnName { get; set; } = string.Empty;
    public string R1IpAddressColumnName { get; set; } = string.Empty;
    public string StatusColumnName { get; set; } = string.Empty;
}
