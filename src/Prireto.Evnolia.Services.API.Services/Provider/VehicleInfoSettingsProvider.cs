/*
 * Loads the "VehicleInfoSettings" section, which holds default device credentials, the R1 and R5
 * slot numbers, an online check interval in minutes and a product update flag, into a static
 * VehicleInfoSettings object. Get calls the inherited RetrieveSettings and then returns the field
 * or throws a CoreConfigurationException if it is null. GetSettingsRetrieved reports whether the
 * field is set.
 */
using Prireto.Common.Core.Configuration;
using Prireto.Common.Core.Exceptions;
using Prireto.Common.Core.Extensions;
using Prireto.Evnolia.Domain.Settings;
using Prireto.Evnolia.Services.API.Interfaces;
using Microsoft.Extensions.Logging;

namespace Prireto.Evnolia.Services.API.Services.Provider;

public class VehicleInfoSettingsProvider : SettingsProviderBase, IVehicleInfoSettingsProvider
{
    #region fields
    /// <summary>
    /// Static, so it is shared by all instances of the provider in the process.
    /// </summary>
    private static VehicleInfoSettings? _vehicleInfoSettings;

    private readonly ILogger<VehicleInfoSettingsProvider> _logger;
    #endregion
    #region constructors
    public VehicleInfoSettingsProvider(ILoggerFactory loggerFactory) : base(loggerFactory)
    {
        _logger = loggerFactory.CreateLogger<VehicleInfoSettingsProvider>();
    }
    #endregion

    #region IVehicleInfoSettingsProvider implementation
    public VehicleInfoSettings Get()
    {
        RetrieveSettings();

        // Converts a missing settings object into a logged configuration exception instead of
        // returning null.
        if (_vehicleInfoSettings == null)
        {
            _logger.LogError("VehicleInfoSettings not provided in appsettings.json");
            throw new CoreConfigurationException("VehicleInfoSettings not provided in appsettings.json");
        }

        return _vehicleInfoSettings;
    }
    #endregion
    #region methods
    protected override void RetrieveSettingsConcrete()
    {
        var vehicleInfoSection = GetSectionConcrete("VehicleInfoSettings");
        // R1Slot and R5Slot are read as separate integers, and the interval key's name carries its
        // unit in minutes.
        var vehicleInfoSettings = new VehicleInfoSettings
        {
            DefaultUsername = vehicleInfoSection.GetString("DefaultUsername"),
            DefaultPassword = vehicleInfoSection.GetString("DefaultPassword"),
            R1Slot = vehicleInfoSection.GetInteger("R1Slot"),
            R5Slot = vehicleInfoSection.GetInteger("R5Slot"),
            RepeatCheckDeviceLastOnlineIntervalMin = vehicleInfoSection.GetInteger("RepeatCheckDeviceLastOnlineIntervalMin"),
            DoesUpdateProducts = vehicleInfoSection.GetBoolean("DoesUpdateProducts"),
        };
        // The field is assigned after the initializer completes, so any failed read leaves it
        // unset.
        _vehicleInfoSettings = vehicleInfoSettings;
    }

    /// <summary>
    /// Non-null is the only condition checked for "retrieved".
    /// </summary>
    protected override bool GetSettingsRetrieved()
    {
        return _vehicleInfoSettings != null;
    }
    #endregion
}
