using Prireto.Integration.GTFS.Domain;

namespace Prireto.Evnolia.DataAccess.Interfaces;

/// <summary>The cached active lexicon rules.</summary>
public interface ILexiconMapProvider
{
    IReadOnlyList<LexiconRule> Rules { get; }
    /// <summary>
    /// Reloads the active lexicon rules into the cache that Rules reads.
    /// </summary>
    Task RefreshAsync();
}
