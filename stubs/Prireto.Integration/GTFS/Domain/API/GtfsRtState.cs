// Stand-in for the maker's library Prireto.Integration.GTFS (not served by any registry): the GTFS-realtime state of a vehicle.
namespace Prireto.Integration.GTFS.Domain.API;

public class GtfsRtState
{
}
