namespace Prireto.Evnolia.DataAccess.PostgreSQL.Interfaces;

/// <summary>Creates the data context of the asset schema (vehicles, products, product and asset types).</summary>
public interface IEvnoliaAssetDataContextFactory
{
    /// <summary>A new context on its own connection; the caller disposes it.</summary>
    /// <param name="caller">The name of the calling method; optional. Every context shares the one pool of the configured connection string.</param>
    IEvnoliaAssetDataContext Create(string? caller = null);
}
