/*
 * Fills a VehicleOnboardingData record from one row of onboarding data, given either as a
 * Newtonsoft JObject or as a System.Text.Json JsonElement. Both overloads read their keys from the
 * column names in OnboardingInfoSettings and apply the same clean-up rules, so a change to one
 * should be mirrored in the other. Each method reads every value first and then assigns it. The
 * date is moved to UTC, and several text fields go through ValueOrNull with a condition chosen for
 * that field.
 */
using Prireto.Common.Core.Extensions;
using Prireto.Evnolia.DataAccess.Domain.Asset;
using Prireto.Evnolia.Domain.Asset;
using Prireto.Evnolia.Domain.Settings;
using Newtonsoft.Json.Linq;
using System.Text.Json;

namespace Prireto.Evnolia.Services.API.Services.Extensions;

public static class VehicleOnboardingDataExtensions
{
    public static void UpdateFrom(this VehicleOnboardingData thisItem, JObject source,
        OnboardingInfoSettings setting)
    {
        // Each value is looked up by its configured column name. The vehicle number goes through
        // ToInteger and the date through ConvertToNullableDateTime, while the other values stay
        // strings.
        var vehicleNo = source.GetValueByKey(setting.VehicleIdColumnName).ToInteger();
        var date = source.GetValueByKey(setting.DateColumnName).ConvertToNullableDateTime();
        var status = source.GetValueByKey(setting.StatusColumnName);
        var depo = source.GetValueByKey(setting.DepoColumnName);
        var validatorOk = source.GetValueByKey(setting.ValidatorOkColumnName);
        var validatorNok = source.GetValueByKey(setting.ValidatorNokColumnName);
        var r5PackageVersion = source.GetValueByKey(setting.R5PackageVersionColumnName);
        var r5IpAddress = source.GetValueByKey(setting.R5IpAddressColumnName);
        var r1PackageVersion = source.GetValueByKey(setting.R1PackageVersionColumnName);
        var r1IpAddress = source.GetValueByKey(setting.R1IpAddressColumnName);

        thisItem.VehicleId = vehicleNo;
        thisItem.Depo = depo;
        thisItem.R5IpAddress = r5IpAddress;
        // DateTime.ToUniversalTime treats an Unspecified or Local value as local time, so a date
        // parsed without an offset is shifted by the server's local offset. A null date stays
        // null.
        thisItem.Date = date?.ToUniversalTime();
        // The validator fields pass IsValidatorCondition as the ValueOrNull condition. Status and
        // the package versions pass a null-or-empty test, and the R1 address passes a
        // case-insensitive match on NA. Depo and the R5 address are stored as read.
        thisItem.ValidatorOk = validatorOk.ValueOrNull(validatorOk.IsValidatorCondition());
        thisItem.ValidatorNok = validatorNok.ValueOrNull(validatorNok.IsValidatorCondition());
        thisItem.Status = status.ValueOrNull(string.IsNullOrEmpty(status));
        thisItem.R5PackageVersion = r5PackageVersion.ValueOrNull(string.IsNullOrEmpty(r5PackageVersion));
        thisItem.R1PackageVersion = r1PackageVersion.ValueOrNull(string.IsNullOrEmpty(r1PackageVersion));
        thisItem.R1IpAddress = r1IpAddress.ValueOrNull(r1IpAddress.Equals("NA", StringComparison.InvariantCultureIgnoreCase));
    }

    /// <summary>
    /// Mirrors the JObject overload step for step, reading values with GetString on the
    /// JsonElement.
    /// </summary>
    public static void UpdateFrom(this VehicleOnboardingData thisItem, JsonElement source,
        OnboardingInfoSettings setting)
    {
        var vehicleNo = source.GetString(setting.VehicleIdColumnName).ToInteger();
        var date = source.GetString(setting.DateColumnName).ConvertToNullableDateTime();
        var status = source.GetString(setting.StatusColumnName);
        var depo = source.GetString(setting.DepoColumnName);
        var validatorOk = source.GetString(setting.ValidatorOkColumnName);
        var validatorNok = source.GetString(setting.ValidatorNokColumnName);
        var r5PackageVersion = source.GetString(setting.R5PackageVersionColumnName);
        var r5IpAddress = source.GetString(setting.R5IpAddressColumnName);
        var r1PackageVersion = source.GetString(setting.R1PackageVersionColumnName);
        var r1IpAddress = source.GetString(setting.R1IpAddressColumnName);

        thisItem.VehicleId = vehicleNo;
        thisItem.Depo = depo;
        thisItem.R5IpAddress = r5IpAddress;
        thisItem.Date = date?.ToUniversalTime();
        thisItem.ValidatorOk = validatorOk.ValueOrNull(validatorOk.IsValidatorCondition());
        thisItem.ValidatorNok = validatorNok.ValueOrNull(validatorNok.IsValidatorCondition());
        thisItem.Status = status.ValueOrNull(string.IsNullOrEmpty(status));
        thisItem.R5PackageVersion = r5PackageVersion.ValueOrNull(string.IsNullOrEmpty(r5PackageVersion));
        thisItem.R1PackageVersion = r1PackageVersion.ValueOrNull(string.IsNullOrEmpty(r1PackageVersion));
        thisItem.R1IpAddress = r1IpAddress.ValueOrNull(r1IpAddress.Equals("NA", StringComparison.InvariantCultureIgnoreCase));
    }

    /// <summary>
    /// True for null, for empty, or for any casing of nan, such as NaN.
    /// </summary>
    private static bool IsValidatorCondition(this string thisStr)
    {
        return string.IsNullOrEmpty(thisStr) || thisStr.Equals("nan", StringComparison.InvariantCultureIgnoreCase);
    }
}
