// Stand-in for the maker's library Prireto.Integration.GTFS (not served by any registry): the stop status of a vehicle.
// A member's description is the GTFS-realtime status it stands for, where its name is not.
using System.ComponentModel;

namespace Prireto.Integration.GTFS.Domain;

public enum MTVehicleStopStatus
{
    INCOMING_AT,
    IN_TRANSIT,
    [Description("STOPPED_AT")] Atstop
}
