/*
 * Reads the "SystemConfigInfoSettings" section into a static SystemConfigInfoSettings object and
 * returns it from Get. The values locate data in a worksheet: a file name, a sheet name, a header
 * row number, and column header names for concession, brand, brand type, service type, built and
 * fleet ids. Get calls the inherited RetrieveSettings and throws a CoreConfigurationException if
 * the field is still null. GetSettingsRetrieved reports whether it is set.
 */
using Prireto.Common.Core.Configuration;
using Prireto.Common.Core.Exceptions;
using Prireto.Common.Core.Extensions;
using Prireto.Evnolia.Domain.Settings;
using Prireto.Evnolia.Services.API.Interfaces;
using Microsoft.Extensions.Logging;

namespace Prireto.Evnolia.Services.API.Services.Provider;
public class SystemConfigInfoSettingsProvider : SettingsProviderBase, ISystemConfigInfoSettingsProvider
{
    #region fields
    /// <summary>
    /// Static, so every instance of the provider shares this single settings object.
    /// </summary>
    private static SystemConfigInfoSettings? _systemConfigInfoSettings;

    private readonly ILogger<SystemConfigInfoSettingsProvider> _logger;
    #endregion
    #region constructors
    public SystemConfigInfoSettingsProvider(ILoggerFactory loggerFactory) : base(loggerFactory)
    {
        _logger = loggerFactory.CreateLogger<SystemConfigInfoSettingsProvider>();
    }
    #endregion

    #region ISystemConfigInfoSettingsProvider implementation
    public SystemConfigInfoSettings Get()
    {
        RetrieveSettings();

        // A null field after retrieval is logged and raised, so callers never receive null.
        if (_systemConfigInfoSettings == null)
        {
            _logger.LogError("SystemConfigInfoSettings not provided in appsettings.json");
            throw new CoreConfigurationException("SystemConfigInfoSettings not provided in appsettings.json");
        }

        return _systemConfigInfoSettings;
    }

    #endregion
    #region methods
    protected override void RetrieveSettingsConcrete()
    {
        var systemConfigInfoSection = GetSectionConcrete("SystemConfigInfoSettings");
        // HeaderRowNumber is the only integer. The other eight values are strings: the file name,
        // the sheet name and six column header names.
        var systemConfigInfoSettings = new SystemConfigInfoSettings
        {
            FileName = systemConfigInfoSection.GetString("FileName"),
            SheetName = systemConfigInfoSection.GetString("SheetName"),
            HeaderRowNumber = systemConfigInfoSection.GetInteger("HeaderRowNumber"),
            ConcessionColumnName = systemConfigInfoSection.GetString("ConcessionColumnName"),
            BrandColumnName = systemConfigInfoSection.GetString("BrandColumnName"),
            BrandTypeColumnName = systemConfigInfoSection.GetString("BrandTypeColumnName"),
            ServiceTypeColumnName = systemConfigInfoSection.GetString("ServiceTypeColumnName"),
            BuiltColumnName = systemConfigInfoSection.GetString("BuiltColumnName"),
            FleetIdsColumnName = systemConfigInfoSection.GetString("FleetIdsColumnName")
        };
        // Stored only after every read succeeds, so a throwing read leaves the field null.
        _systemConfigInfoSettings = systemConfigInfoSettings;
    }

    /// <summary>
    /// Retrieval counts as complete once the field is non-null.
    /// </summary>
    protected override bool GetSettingsRetrieved()
    {
        return _systemConfigInfoSettings != null;
    }
    #endregion
}
