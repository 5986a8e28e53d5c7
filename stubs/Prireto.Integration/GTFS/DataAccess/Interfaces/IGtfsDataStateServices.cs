// Stand-in for the maker's library Prireto.Integration.GTFS (not served by any registry): the GTFS-realtime state of vehicles.
using Prireto.Integration.GTFS.Domain.API;

namespace Prireto.Integration.GTFS.DataAccess.Interfaces;

public interface IGtfsDataStateServices
{
    Task<IList<GtfsRtState>> LoadGtfsRtStateAsync(IList<string> vehicleIds);
}
