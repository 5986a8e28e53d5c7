// Stand-in for the maker's library Prireto.Integration.Mikrotik (not served by any registry): reads the AWS Cloud Hosted Router's settings.
using Microsoft.Extensions.Configuration;
using Prireto.Common.Core.Exceptions;
using Prireto.Integration.Mikrotik.Domain;
using Prireto.Integration.Mikrotik.Interfaces;

namespace Prireto.Integration.Mikrotik.Providers;

/// <summary>Reads the section <c>AwsChrConnectionSettings</c> of appsettings.json.</summary>
public class AwsChrConnectionSettingsProvider : IAwsChrConnectionSettingsProvider
{
    public const string SectionName = "AwsChrConnectionSettings";

    private readonly IConfiguration _configuration;

    public AwsChrConnectionSettingsProvider(IConfiguration configuration)
    {
        _configuration = configuration;
    }

    public AwsChrConnectionSettings Get() =>
        _configuration.GetSection(SectionName).Get<AwsChrConnectionSettings>()
        ?? throw new CoreConfigurationException($"{SectionName} not provided in appsettings.json");
}
