namespace Prireto.Evnolia.DataAccess.PostgreSQL.Interfaces;

/// <summary>Creates the data context of the portal schema.</summary>
public interface IEvnoliaPortalDataContextFactory
{
    /// <summary>A new context on its own connection; the caller disposes it.</summary>
    EvnoliaPortalDataContext Create();
}
