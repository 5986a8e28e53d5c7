// Stand-in for the maker's library Prireto.Integration.GTFS (not served by any registry): the location types of GTFS stops.txt.
namespace Prireto.Integration.GTFS.Entities.Enumerations;

public enum StopType
{
    Stop = 0,
    Station = 1,
    EntranceExit = 2,
    GenericNode = 3,
    BoardingArea = 4
}
