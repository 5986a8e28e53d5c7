// Stand-in for the maker's library Prireto.Integration.GTFS (not served by any registry): the route types of GTFS routes.txt.
namespace Prireto.Integration.GTFS.Entities.Enumerations;

public enum RouteType
{
    Tram = 0,
    Subway = 1,
    Rail = 2,
    Bus = 3,
    Ferry = 4,
    CableTram = 5,
    AerialLift = 6,
    Funicular = 7,
    Trolleybus = 11,
    Monorail = 12
}
