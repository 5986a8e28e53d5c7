// Stand-in for the maker's library Prireto.Integration.GTFS (not served by any registry): the direction_id of GTFS trips.txt.
namespace Prireto.Integration.GTFS.Entities.Enumerations;

public enum DirectionType
{
    OUTWARD = 0,
    INWARD = 1
}
