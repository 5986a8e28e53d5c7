// Stand-in for the maker's library Prireto.Integration.MQTT (not served by any registry): reads the broker settings.
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using MQTTnet.Protocol;
using Prireto.Common.Core.Configuration;
using Prireto.Common.Core.Exceptions;
using Prireto.Common.Core.Extensions;
using Prireto.Integration.MQTT.Domain;
using Prireto.Integration.MQTT.Interfaces;

namespace Prireto.Integration.MQTT.AppCode;

/// <summary>Reads the section <c>MqttClientSettings</c> of appsettings.json once and serves it.</summary>
public class MqttClientSettingsProvider : SettingsProviderBase, IMqttClientSettingsProvider
{
    public const string SectionName = "MqttClientSettings";

    private static MqttClientSettings? _mqttClientSettings;

    private readonly ILogger<MqttClientSettingsProvider> _logger;

    public MqttClientSettingsProvider(ILoggerFactory loggerFactory) : base(loggerFactory)
    {
        _logger = loggerFactory.CreateLogger<MqttClientSettingsProvider>();
    }

    public MqttClientSettings Get()
    {
        RetrieveSettings();

        if (_mqttClientSettings == null)
        {
            _logger.LogError("MqttClientSettings not provided in appsettings.json");
            throw new CoreConfigurationException("MqttClientSettings not provided in appsettings.json");
        }

        return _mqttClientSettings;
    }

    protected override void RetrieveSettingsConcrete()
    {
        var section = GetSectionConcrete(SectionName);
        if (!section.Exists())
        {
            return;
        }

        _mqttClientSettings = new MqttClientSettings
        {
            Name = section.GetString("Name"),
            ClientId = section.GetString("ClientId"),
            Host = section.GetString("Host"),
            Port = section.GetInteger("Port", MqttPorts.Default),
            UserName = section.GetString("UserName"),
            Password = section.GetString("Password"),
            OnlineIndicatorSecond = section.GetInteger("OnlineIndicatorSecond")
        };
    }

    protected override bool GetSettingsRetrieved()
    {
        return _mqttClientSettings != null;
    }
}
