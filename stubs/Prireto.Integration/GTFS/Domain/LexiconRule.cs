// Stand-in for the maker's library Prireto.Integration.GTFS (not served by any registry): a text replacement applied to names.
namespace Prireto.Integration.GTFS.Domain;

/// <summary>Replaces <see cref="OldChars"/> by <see cref="NewChars"/> in the names of the given type (stops, routes, ...).</summary>
public record LexiconRule(string Type, string OldChars, string NewChars);
