// Stand-in for the maker's library Prireto.Integration.GTFS (not served by any registry): the schedule relationship of a stop time update.
// GTFS-realtime StopTimeUpdate.ScheduleRelationship.
namespace Prireto.Integration.GTFS.Domain;

public enum ScheduleRelationship
{
    Scheduled = 0,
    Skipped = 1,
    NoData = 2,
    Unscheduled = 3
}
