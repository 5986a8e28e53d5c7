// Stand-in for the maker's library Prireto.Integration.GTFS (not served by any registry): the factory of the GTFS read context.
namespace Prireto.Integration.GTFS.DataAccess.PostgreSQL.Interfaces;

public interface IGTFSDataReadContextFactory
{
    Task<GTFSDataReadContext> CreateAsync();
}
