// Stand-in for the maker's library Prireto.Common.Localization (not served by any registry).
namespace Prireto.Common.Localization.Interfaces;

public interface ILocalizationService
{
    /// <summary>The text of <paramref name="key"/> in the language <paramref name="lang"/>; null when it has none.</summary>
    string? Translate(string key, string lang);
}
