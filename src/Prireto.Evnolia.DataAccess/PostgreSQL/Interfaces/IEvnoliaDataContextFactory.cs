namespace Prireto.Evnolia.DataAccess.PostgreSQL.Interfaces;

/// <summary>Creates the data context of the Evnolia schema.</summary>
public interface IEvnoliaDataContextFactory
{
    /// <summary>A new context on its own connection; the caller disposes it.</summary>
    EvnoliaDataContext Create();
}
