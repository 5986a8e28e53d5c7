// Stand-in for the maker's library Prireto.Common.Localization (not served by any registry): translations from JSON files.
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Prireto.Common.Localization.Interfaces;

namespace Prireto.Common.Localization;

/// <summary>
/// Translates keys with one JSON file per language, <c>{lang}.json</c> (e.g. <c>en.json</c>, <c>nl.json</c>), in the
/// folder <c>Localization:ResourcesPath</c> (default <c>Resources/Localization</c>, relative to the application's
/// folder). A file holds an object of key → text; nested objects give dotted keys (<c>{"lexicon": {"column": ..}}</c>
/// is <c>lexicon.column</c>). A key is looked up in the language asked (<c>nl-NL</c>), then in its neutral language
/// (<c>nl</c>), then in <c>Localization:DefaultLanguage</c> (default <c>en</c>); null when none has it, so callers
/// fall back to their own text.
/// </summary>
public class LocalizationService : ILocalizationService
{
    public const string SectionName = "Localization";
    private const string DefaultResourcesPath = "Resources/Localization";
    private const string DefaultLanguageName = "en";

    private readonly string _resourcesPath;
    private readonly string _defaultLanguage;
    private readonly ConcurrentDictionary<string, IReadOnlyDictionary<string, string>> _languages =
        new(StringComparer.OrdinalIgnoreCase);

    public LocalizationService(IConfiguration configuration)
    {
        var section = configuration.GetSection(SectionName);
        var path = section["ResourcesPath"];
        path = string.IsNullOrWhiteSpace(path) ? DefaultResourcesPath : path;
        _resourcesPath = Path.IsPathRooted(path) ? path : Path.Combine(AppContext.BaseDirectory, path);
        var defaultLanguage = section["DefaultLanguage"];
        _defaultLanguage = string.IsNullOrWhiteSpace(defaultLanguage) ? DefaultLanguageName : defaultLanguage.Trim();
    }

    public string? Translate(string key, string lang)
    {
        if (string.IsNullOrEmpty(key))
        {
            return null;
        }

        foreach (var language in Candidates(lang))
        {
            if (Load(language).TryGetValue(key, out var text))
            {
                return text;
            }
        }

        return null;
    }

    private IEnumerable<string> Candidates(string? lang)
    {
        var candidates = new List<string>();
        if (!string.IsNullOrWhiteSpace(lang))
        {
            var language = lang.Trim().Replace('_', '-');
            candidates.Add(language);
            var dash = language.IndexOf('-');
            if (dash > 0)
            {
                candidates.Add(language[..dash]);
            }
        }

        candidates.Add(_defaultLanguage);
        return candidates.Distinct(StringComparer.OrdinalIgnoreCase);
    }

    private IReadOnlyDictionary<string, string> Load(string language)
    {
        return _languages.GetOrAdd(language, name =>
        {
            var texts = new Dictionary<string, string>(StringComparer.Ordinal);
            // The language comes from the caller: only plain language tags name a file.
            if (name.Length > 35 || name.Any(c => !char.IsLetterOrDigit(c) && c != '-'))
            {
                return texts;
            }

            var file = Path.Combine(_resourcesPath, $"{name}.json");
            if (!File.Exists(file))
            {
                return texts;
            }

            using var document = JsonDocument.Parse(File.ReadAllText(file));
            Flatten(document.RootElement, string.Empty, texts);
            return texts;
        });
    }

    private static void Flatten(JsonElement element, string prefix, IDictionary<string, string> texts)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                foreach (var property in element.EnumerateObject())
                {
                    Flatten(property.Value, prefix.Length == 0 ? property.Name : $"{prefix}.{property.Name}", texts);
                }

                break;
            case JsonValueKind.String:
                texts[prefix] = element.GetString() ?? string.Empty;
                break;
            case JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False:
                texts[prefix] = element.GetRawText();
                break;
        }
    }
}
