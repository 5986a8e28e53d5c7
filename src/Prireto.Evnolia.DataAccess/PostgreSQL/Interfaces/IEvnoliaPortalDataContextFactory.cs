namespace Prireto.Evnolia.DataAccess.PostgreSQL.Interfaces;

/// <summary>Creates the data context of the portal schema.</summary>
public interface IEvnoliaPortalDataContextFactory
{
}
