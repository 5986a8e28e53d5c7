/*
 * Fills a vehicle DTO from onboarding data. The data is either a typed object copied field by
 * field, or a DataTable row whose column names come from the settings. Row values are read as
 * trimmed invariant text. Each value then goes through ValueOrNull with the condition that marks
 * it as a placeholder for that column.
 */
using System.Data;
using Prireto.Common.Core.Extensions;
using Prireto.Evnolia.DataAccess.Domain.Asset;
using Prireto.Evnolia.Domain.Asset;
using Prireto.Evnolia.Domain.Settings;

namespace Prireto.Evnolia.Services.API.Services.Extensions;

public static class VehicleDtoExtensions
{
    /// <summary>
    /// A plain copy; no value is checked or converted.
    /// </summary>
    public static void UpdateFrom(this VehicleDto thisItem, VehicleOnboardingData source)
    {
        thisItem.Status = source.Status;
        thisItem.Depo = source.Depo;
        thisItem.ValidatorOk = source.ValidatorOk;
        thisItem.ValidatorNok = source.ValidatorNok;
        thisItem.R5PackageVersion = source.R5PackageVersion;
        thisItem.R5IpAddress = source.R5IpAddress;
        thisItem.R1PackageVersion = source.R1PackageVersion;
        thisItem.R1IpAddress = source.R1IpAddress;
    }

    /// <summary>Takes the vehicle's row of the onboarding Excel file; nothing changes when there is no row.</summary>
    public static void UpdateFrom(this VehicleDto thisItem, DataRow? row, OnboardingInfoSettings setting)
    {
        // Without a row, every field keeps its current value.
        if (row is null)
        {
            return;
        }

        // Read into locals because each value is used twice, as the value and in its condition.
        var status = ReadText(row, setting.StatusColumnName);
        var validatorOk = ReadText(row, setting.ValidatorOkColumnName);
        var validatorNok = ReadText(row, setting.ValidatorNokColumnName);
        var r5PackageVersion = ReadText(row, setting.R5PackageVersionColumnName);
        var r1PackageVersion = ReadText(row, setting.R1PackageVersionColumnName);
        var r1IpAddress = ReadText(row, setting.R1IpAddressColumnName);

        // Depo and the R5 address are assigned as read, so a missing column leaves them as ""
        // rather than going through ValueOrNull.
        thisItem.Depo = ReadText(row, setting.DepoColumnName);
        thisItem.R5IpAddress = ReadText(row, setting.R5IpAddressColumnName);
        // Validator values are checked for empty text or "nan" in any casing.
        thisItem.ValidatorOk = validatorOk.ValueOrNull(IsValidatorCondition(validatorOk));
        thisItem.ValidatorNok = validatorNok.ValueOrNull(IsValidatorCondition(validatorNok));
        thisItem.Status = status.ValueOrNull(string.IsNullOrEmpty(status));
        thisItem.R5PackageVersion = r5PackageVersion.ValueOrNull(string.IsNullOrEmpty(r5PackageVersion));
        thisItem.R1PackageVersion = r1PackageVersion.ValueOrNull(string.IsNullOrEmpty(r1PackageVersion));
        // Only "NA" in any casing, such as "na", is checked here; an empty R1 address does not
        // meet this condition.
        thisItem.R1IpAddress = r1IpAddress.ValueOrNull(r1IpAddress.Equals("NA", StringComparison.InvariantCultureIgnoreCase));
    }

    // The text of the column (trimmed); "" when the table has no such column or the value is empty.
    private static string ReadText(DataRow row, string columnName) =>
        !string.IsNullOrEmpty(columnName) && row.Table.Columns.Contains(columnName) && row[columnName] is not DBNull
            ? Convert.ToString(row[columnName], System.Globalization.CultureInfo.InvariantCulture)?.Trim() ?? string.Empty
            : string.Empty;

    private static bool IsValidatorCondition(string value) =>
        string.IsNullOrEmpty(value) || value.Equals("nan", StringComparison.InvariantCultureIgnoreCase);
}
