// Stand-in for the maker's library Prireto.Common.Core (not served by any registry):
// the application's configuration read from appsettings.json beside the program, then environment variables.
using Microsoft.Extensions.Configuration;

namespace Prireto.Common.Core.Configuration;

public static class ConfigurationHelper
{
    private static readonly Lazy<IConfigurationRoot> Configuration = new(() => new ConfigurationBuilder()
        .SetBasePath(AppContext.BaseDirectory)
        .AddJsonFile("appsettings.json", optional: true)
        .AddEnvironmentVariables()
        .Build());

    public static IConfigurationRoot Get() => Configuration.Value;

    public static string GetStringValue(string section, string key) => Get()[$"{section}:{key}"] ?? string.Empty;

    public static bool GetBooleanValue(string section, string key) =>
        bool.TryParse(Get()[$"{section}:{key}"], out var value) && value;
}
