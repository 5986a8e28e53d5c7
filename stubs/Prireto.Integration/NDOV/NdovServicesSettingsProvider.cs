// Stand-in for the maker's library Prireto.Integration.NDOV (not served by any registry): reads the NDOV settings.
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Prireto.Common.Core.Configuration;
using Prireto.Common.Core.Exceptions;
using Prireto.Common.Core.Extensions;
using Prireto.Integration.NDOV.Domain;
using Prireto.Integration.NDOV.Interfaces;

namespace Prireto.Integration.NDOV;

/// <summary>Reads the section <c>NdovServicesSettings</c> of appsettings.json once and serves it.</summary>
public class NdovServicesSettingsProvider : SettingsProviderBase, INdovServicesSettingsProvider
{
    public const string SectionName = "NdovServicesSettings";

    private static NdovServicesSettings? _settings;

    public NdovServicesSettingsProvider(ILoggerFactory loggerFactory) : base(loggerFactory)
    {
    }

    public NdovServicesSettings Get()
    {
        RetrieveSettings();
        return _settings ?? throw new CoreConfigurationException($"{SectionName} not provided in appsettings.json");
    }

    protected override void RetrieveSettingsConcrete()
    {
        var section = GetSectionConcrete(SectionName);
        if (section.Exists())
        {
            _settings = new NdovServicesSettings
            {
                TimeZoneInfo = section.GetString("TimeZoneInfo"),
                TimetableUrl = section.GetString("TimetableUrl"),
                Kv6FeedUrl = section.GetString("Kv6FeedUrl"),
                Kv6PollingIntervalSeconds = section.GetInteger("Kv6PollingIntervalSeconds"),
                SendAvmsPayload = section.GetBoolean("SendAvmsPayload"),
                RepeatCleanupOldDataMin = section.GetInteger("RepeatCleanupOldDataMin")
            };
        }
    }

    protected override bool GetSettingsRetrieved() => _settings != null;
}
