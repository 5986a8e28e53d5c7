namespace Prireto.Evnolia.DataAccess.PostgreSQL.Interfaces;

/// <summary>Creates the data context of the public schema (media, media properties and mappings, lexicon maps).</summary>
public interface IEvnoliaPublicDataContextFactory
{
    string ConnectionString { get; }

    /// <summary>A new context on its own connection; the caller disposes it.</summary>
    EvnoliaPublicDataContext Create();
}
