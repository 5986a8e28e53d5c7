namespace Prireto.Evnolia.DataAccess.PostgreSQL.Interfaces;

/// <summary>Creates the data context of the Evnolia schema.</summary>
public interface IEvnoliaDataContextFactory
{
}
