/*
 * Loads the "OnboardingInfoSettings" section into a static OnboardingInfoSettings object and
 * returns it from Get. The values describe a worksheet to read: a file name, a sheet name, a
 * header row number and ten column header names. They also include a repeat interval in minutes.
 * Get calls the inherited RetrieveSettings first and throws a CoreConfigurationException if the
 * field is still null. GetSettingsRetrieved reports whether the field is set.
 */
using Prireto.Common.Core.Configuration;
using Prireto.Common.Core.Exceptions;
using Prireto.Common.Core.Extensions;
using Prireto.Evnolia.Domain.Settings;
using Prireto.Evnolia.Services.API.Interfaces;
using Microsoft.Extensions.Logging;

namespace Prireto.Evnolia.Services.API.Services.Provider;
public class OnboardingInfoSettingsProvider : SettingsProviderBase, IOnboardingInfoSettingsProvider
{
    #region fields
    /// <summary>
    /// Static, so all provider instances share one settings object.
    /// </summary>
    private static OnboardingInfoSettings? _onboardingInfoSettings;

    private readonly ILogger<OnboardingInfoSettingsProvider> _logger;
    #endregion
    #region constructors
    public OnboardingInfoSettingsProvider(ILoggerFactory loggerFactory) : base(loggerFactory)
    {
        _logger = loggerFactory.CreateLogger<OnboardingInfoSettingsProvider>();
    }
    #endregion

    #region IOnboardingInfoSettingsProvider implementation
    public OnboardingInfoSettings Get()
    {
        RetrieveSettings();

        // Ensures callers never get null; a missing object is logged and raised as a configuration
        // error.
        if (_onboardingInfoSettings == null)
        {
            _logger.LogError("OnboardingInfoSettings not provided in appsettings.json");
            throw new CoreConfigurationException("OnboardingInfoSettings not provided in appsettings.json");
        }

        return _onboardingInfoSettings;
    }

    #endregion
    #region methods
    protected override void RetrieveSettingsConcrete()
    {
        var onboardingInfoSection = GetSectionConcrete("OnboardingInfoSettings");
        // Only RepeatUpdateIntervalMinute and HeaderRowNumber are integers. Every other value is a
        // string naming a column: vehicle id, date, depot, validator OK and NOK, and the package
        // version and IP address for each of R5 and R1, and status.
        var onboardingInfoSettings = new OnboardingInfoSettings
        {
            RepeatUpdateIntervalMinute = onboardingInfoSection.GetInteger("RepeatUpdateIntervalMinute"),
            FileName = onboardingInfoSection.GetString("FileName"),
            SheetName = onboardingInfoSection.GetString("SheetName"),
            HeaderRowNumber = onboardingInfoSection.GetInteger("HeaderRowNumber"),
            VehicleIdColumnName = onboardingInfoSection.GetString("VehicleIdColumnName"),
            DateColumnName = onboardingInfoSection.GetString("DateColumnName"),
            DepoColumnName = onboardingInfoSection.GetString("DepoColumnName"),
            ValidatorOkColumnName = onboardingInfoSection.GetString("ValidatorOkColumnName"),
            ValidatorNokColumnName = onboardingInfoSection.GetString("ValidatorNokColumnName"),
            R5PackageVersionColumnName = onboardingInfoSection.GetString("R5PackageVersionColumnName"),
            R5IpAddressColumnName = onboardingInfoSection.GetString("R5IpAddressColumnName"),
            R1PackageVersionColumnName = onboardingInfoSection.GetString("R1PackageVersionColumnName"),
            R1IpAddressColumnName = onboardingInfoSection.GetString("R1IpAddressColumnName"),
            StatusColumnName = onboardingInfoSection.GetString("StatusColumnName")
        };
        // The field is set only after all fourteen reads succeed, so an exception in any of them
        // leaves it null.
        _onboardingInfoSettings = onboardingInfoSettings;
    }
    /// <summary>
    /// A non-null field is the only sign that retrieval took place.
    /// </summary>
    protected override bool GetSettingsRetrieved()
    {
        return _onboardingInfoSettings != null;
    }
    #endregion
}
