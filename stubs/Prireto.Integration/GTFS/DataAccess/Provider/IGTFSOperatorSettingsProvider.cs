// Stand-in for the maker's library Prireto.Integration.GTFS (not served by any registry): the operator settings contract.
using Prireto.Integration.GTFS.Hosting;

namespace Prireto.Integration.GTFS.DataAccess.Provider;

public interface IGTFSOperatorSettingsProvider
{
    GTFSOperatorSettings Get();
}
