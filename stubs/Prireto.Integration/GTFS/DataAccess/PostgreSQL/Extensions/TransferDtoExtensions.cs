// Stand-in for the maker's library Prireto.Integration.GTFS (not served by any registry): the rules of GTFS transfers.
using Prireto.Integration.GTFS.DataAccess.Domain;

namespace Prireto.Integration.GTFS.DataAccess.PostgreSQL.Extensions;

public static class TransferDtoExtensions
{
    private const int NotPossible = 3;
    private const int NeedsMinimumTime = 2;
    private const int InSeatNotAllowed = 5;

    /// <summary>The transfer applies to the arriving journey: its from-trip and from-route are unset or equal the journey's.</summary>
    public static bool IsMatchCurrentJourney(this TransferDto thisItem, string tripId, string routeId) =>
        Matches(thisItem.FromTripId, tripId) && Matches(thisItem.FromRouteId, routeId);

    /// <summary>The transfer leads to the departing trip: its to-trip and to-route are unset or equal the trip's.</summary>
    public static bool IsAllowDestination(this TransferDto thisItem, string tripId, string routeId) =>
        Matches(thisItem.ToTripId, tripId) && Matches(thisItem.ToRouteId, routeId);

    /// <summary>
    /// The transfer type allows the connection: never for "not possible" and "in-seat not allowed"; for a transfer that
    /// needs a minimum time, only when the departure leaves that time after the arrival.
    /// </summary>
    public static bool IsAllowTransferType(this TransferDto thisItem, int departureSeconds, TimeSpan arrivalTime)
    {
        switch (thisItem.TransferType)
        {
            case NotPossible:
            case InSeatNotAllowed:
                return false;
            case NeedsMinimumTime:
                return TimeSpan.FromSeconds(departureSeconds) >= arrivalTime + TimeSpan.FromSeconds(thisItem.MinTransferTime ?? 0);
            default:
                return true;
        }
    }

    /// <summary>The departure is not before the arrival.</summary>
    public static bool IsAllowDefault(this TransferDto thisItem, int departureSeconds, TimeSpan arrivalTime) =>
        TimeSpan.FromSeconds(departureSeconds) >= arrivalTime;

    private static bool Matches(string? expected, string actual) =>
        string.IsNullOrWhiteSpace(expected) || string.Equals(expected, actual, StringComparison.OrdinalIgnoreCase);
}
