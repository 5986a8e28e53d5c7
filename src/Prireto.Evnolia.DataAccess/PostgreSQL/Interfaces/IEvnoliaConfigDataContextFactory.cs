namespace Prireto.Evnolia.DataAccess.PostgreSQL.Interfaces;

/// <summary>Creates the data context of the configuration schema.</summary>
public interface IEvnoliaConfigDataContextFactory
{
    /// <summary>A new context on its own connection; the caller disposes it.</summary>
    EvnoliaConfigDataContext Create();
}
