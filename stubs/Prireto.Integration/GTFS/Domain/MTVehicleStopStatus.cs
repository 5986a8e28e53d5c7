// Stand-in for the maker's library Prireto.Integration.GTFS (not served by any registry): the stop status of a vehicle.
namespace Prireto.Integration.GTFS.Domain;

public enum MTVehicleStopStatus
{
    INCOMING_AT,
    IN_TRANSIT
}
