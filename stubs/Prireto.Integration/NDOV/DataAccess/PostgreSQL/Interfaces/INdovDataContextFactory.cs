// Stand-in for the maker's library Prireto.Integration.NDOV (not served by any registry): the factory of the NDOV data context.
namespace Prireto.Integration.NDOV.DataAccess.PostgreSQL.Interfaces;

public interface INdovDataContextFactory
{
    Task<NdovDataContext> CreateAsync();
}
