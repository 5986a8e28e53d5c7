/*
 * Marks a class or method with one or more configuration paths and, optionally, the value those
 * settings are expected to hold. ExpectedValue stays null when the paths-only constructor is used.
 */
namespace Prireto.Evnolia.Services.API.Services.Attribute;

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
public class ConfigToggleAttribute : System.Attribute
{
    public string[] ConfigPaths { get; }
    public object? ExpectedValue { get; }

    public ConfigToggleAttribute(params string[] configPaths)
    {
        ConfigPaths = configPaths;
    }

    public ConfigToggleAttribute(object expectedValue, params string[] configPaths)
    {
        ExpectedValue = expectedValue;
        ConfigPaths = configPaths;
    }
}
