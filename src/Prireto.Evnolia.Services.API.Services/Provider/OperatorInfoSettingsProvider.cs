/*
 * Reads the "OperatorInfoSettings" section into a static OperatorInfoSettings object and returns
 * it through Get. Most values are read directly as strings, booleans or an integer. The online
 * check is built by GetOnlineCheck from two string keys, and the whole load fails if either key
 * does not parse. Get calls the inherited RetrieveSettings first, then throws a
 * CoreConfigurationException if the field is still null. GetSettingsRetrieved reports whether the
 * field is set.
 */
using Prireto.Common.Core.Configuration;
using Prireto.Common.Core.Exceptions;
using Prireto.Common.Core.Extensions;
using Prireto.Evnolia.Domain.Enumerations;
using Prireto.Evnolia.Domain.Settings;
using Prireto.Evnolia.Services.API.Interfaces;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using OnlineCheck = Prireto.Evnolia.Domain.Settings.OnlineCheck;

namespace Prireto.Evnolia.Services.API.Services.Provider;

public class OperatorInfoSettingsProvider : SettingsProviderBase, IOperatorInfoSettingsProvider
{
    #region fields
    /// <summary>
    /// Static, so one settings object is shared by all instances of this provider.
    /// </summary>
    private static OperatorInfoSettings? _operatorInfoSettings;

    private readonly ILogger<OperatorInfoSettingsProvider> _logger;
    #endregion
    #region constructors
    public OperatorInfoSettingsProvider(ILoggerFactory loggerFactory) : base(loggerFactory)
    {
        _logger = loggerFactory.CreateLogger<OperatorInfoSettingsProvider>();
    }
    #endregion

    #region IOperatorInfoSettingsProvider implementation
    public OperatorInfoSettings Get()
    {
        RetrieveSettings();

        // Reached when retrieval left the field null; the caller gets an exception rather than
        // null.
        if (_operatorInfoSettings == null)
        {
            _logger.LogError("OperatorInfoSettings not provided in appsettings.json");
            throw new CoreConfigurationException("OperatorInfoSettings not provided in appsettings.json");
        }

        return _operatorInfoSettings;
    }

    /// <summary>
    /// The field is written only after the whole initializer, including GetOnlineCheck, has
    /// finished. An invalid online check setting therefore throws and leaves nothing stored.
    /// </summary>
    protected override void RetrieveSettingsConcrete()
    {
        var operatorSection = GetSectionConcrete("OperatorInfoSettings");
        // DefaultAssetTypeId is read from the key "DefaultAssetId", not from a key matching the
        // property name.
        var operatorInfoSettings = new OperatorInfoSettings
        {
            Name = operatorSection.GetString("Name"),
            Key = operatorSection.GetString("Key"),
            ServerIpAddress =  operatorSection.GetString("ServerIpAddress"),
            ServerPassword =  operatorSection.GetString("ServerPassword"),
            UseIpSec = operatorSection.GetBoolean("UseIpSec"),
            OnlineCheck = GetOnlineCheck(operatorSection),
            HeartbeatAddOnly = operatorSection.GetBoolean("HeartbeatAddOnly"),
            HasGtfsInfo = operatorSection.GetBoolean("HasGtfsInfo"),
            HasNdovInfo = operatorSection.GetBoolean("HasNdovInfo"),
            HasLrvInfo = operatorSection.GetBoolean("HasLrvInfo"),
            NtpAddress = operatorSection.GetString("NtpAddress"),
            DefaultDevicePassword = operatorSection.GetString("DefaultDevicePassword"),
            TimeZoneInfo = operatorSection.GetString("TimeZoneInfo"),
            DefaultAssetTypeId = operatorSection.GetInteger("DefaultAssetId"),
            WifiSignalStrengthUrl = operatorSection.GetString("WifiSignalStrengthUrl"),
        };
        _operatorInfoSettings = operatorInfoSettings;
    }

    /// <summary>
    /// Combines two configuration strings into an OnlineCheck. Both parses must yield a value;
    /// otherwise the error is logged and a CoreConfigurationException is thrown.
    /// </summary>
    private OnlineCheck GetOnlineCheck(IConfigurationSection section)
    {
        // ParseMechanisms and ParseMatch return nullable results, and a failed parse shows up as
        // no value.
        var mechanisms = OnlineCheck.ParseMechanisms(section.GetString("OnlineCheckMechanisms"));
        var match = OnlineCheck.ParseMatch(section.GetString("OnlineCheckMatch"));

        // Both parts are required. For example, mechanisms "Mqtt,Vpn" with match "Any" builds an
        // OnlineCheck, but a valid mechanisms string with an empty match falls through to the
        // error.
        if (mechanisms.HasValue && match.HasValue)
        {
            return new OnlineCheck(mechanisms.Value, match.Value);
        }

        // The log entry and the exception carry the same text, which lists the accepted values for
        // both keys.
        _logger.LogError("OperatorInfoSettingsProvider.GetOnlineCheck - {message}", "OperatorInfoSettings requires OnlineCheckMechanisms (Mqtt, Vpn, OpenWisp or All - combine as \"Mqtt,Vpn\") and OnlineCheckMatch (Any or All)");
        throw new CoreConfigurationException("OperatorInfoSettings requires OnlineCheckMechanisms (Mqtt, Vpn, OpenWisp or All - combine as \"Mqtt,Vpn\") and OnlineCheckMatch (Any or All)");
    }

    /// <summary>
    /// Retrieval is considered done when the static field is non-null.
    /// </summary>
    protected override bool GetSettingsRetrieved()
    {
        return _operatorInfoSettings != null;
    }
    #endregion
}
