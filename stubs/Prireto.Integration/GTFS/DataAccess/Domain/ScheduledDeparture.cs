// Stand-in for the maker's library Prireto.Integration.GTFS (not served by any registry): the scheduled departures at a stop.
namespace Prireto.Integration.GTFS.DataAccess.Domain;

public class ScheduledDeparture
{
    public TripInfo TripInfo { get; set; } = new();

    /// <summary>The index of the stop in the trip's scheduled stops.</summary>
    public int StopIndex { get; set; }

    /// <summary>Seconds after the start of the service day.</summary>
    public int DepartureSeconds { get; set; }
}

/// <summary>The departures at a boarding stop, reached directly or through a transfer.</summary>
public record BoardingDepartures(ScheduledDeparture[] Departures, TransferDto? Transfer);
