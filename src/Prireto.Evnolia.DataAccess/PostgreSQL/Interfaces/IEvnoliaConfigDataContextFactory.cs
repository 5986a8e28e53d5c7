namespace Prireto.Evnolia.DataAccess.PostgreSQL.Interfaces;

/// <summary>Creates the data context of the configuration schema.</summary>
public interface IEvnoliaConfigDataContextFactory
{
}
