// Stand-in for the maker's library Prireto.Integration.GTFS (not served by any registry): a trip update of the realtime feed.
using TransitRealtime;

namespace Prireto.Integration.GTFS.Domain;

/// <summary>A GTFS-realtime TripUpdate entity as the realtime import keeps it.</summary>
public class MTTripUpdate
{
    public string Id { get; set; } = string.Empty;
    public int? TripDirectionId { get; set; }
    public DateOnly? TripStartDate { get; set; }

    /// <summary>The trip's schedule relationship (<c>Scheduled</c>, <c>Added</c>, <c>Canceled</c>, ...).</summary>
    public string ScheduleRelationship { get; set; } = string.Empty;

    /// <summary>Set when the trip runs with trip modifications (a detour).</summary>
    public TripDescriptor.Types.ModifiedTripSelector? ModifiedTrip { get; set; }

    public IList<MTStopTimeUpdate> StopTimeUpdates { get; set; } = [];
}

public class MTStopTimeUpdate
{
    public int StopSequence { get; set; }

    /// <summary>The stop's schedule relationship, one of <see cref="Domain.ScheduleRelationship"/>.</summary>
    public string ScheduleRelationship { get; set; } = string.Empty;

    public MTStopTimeEvent Arrival { get; set; } = new();
    public MTStopTimeEvent Departure { get; set; } = new();
}

public class MTStopTimeEvent
{
    /// <summary>The expected moment in Unix seconds.</summary>
    public long? Time { get; set; }

    /// <summary>The delay in seconds.</summary>
    public int? Delay { get; set; }
}
