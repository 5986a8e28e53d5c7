// Stand-in for the maker's library Prireto.Integration.GTFS (not served by any registry): the informed entities of an alert.
using Prireto.Integration.GTFS.DataAccess.Domain;

namespace Prireto.Integration.GTFS.Domain;

/// <summary>A GTFS-realtime informed entity together with the alert it belongs to.</summary>
public class MTEntitySelector
{
    public string? AgencyId { get; set; }
    public string? RouteId { get; set; }
    public string? RouteType { get; set; }
    public string? TripId { get; set; }
    public string? StopId { get; set; }
    public MTAlert Alert { get; set; } = new();

    /// <summary>True when the selector names at least one field and every field it names matches the vehicle.</summary>
    public bool Matches(VehiclePosition vehicle)
    {
        var fields = new[]
        {
            (Selector: AgencyId, Value: vehicle.AgencyId),
            (Selector: RouteId, Value: vehicle.RouteId),
            (Selector: RouteType, Value: vehicle.RouteType),
            (Selector: TripId, Value: vehicle.TripId),
            (Selector: StopId, Value: vehicle.StopId)
        };

        var named = fields.Where(field => !string.IsNullOrWhiteSpace(field.Selector)).ToList();
        return named.Count > 0 && named.All(field => string.Equals(field.Selector, field.Value, StringComparison.OrdinalIgnoreCase));
    }
}

/// <summary>A GTFS-realtime alert.</summary>
public class MTAlert
{
    public IList<MTActivePeriod> ActivePeriods { get; set; } = [];
    public string Cause { get; set; } = string.Empty;
    public string Effect { get; set; } = string.Empty;
    public string HeaderText { get; set; } = string.Empty;
    public string DescriptionText { get; set; } = string.Empty;

    /// <summary>
    /// True when the alert is active now: it has no active periods, or one of them holds the current moment.
    /// The bounds of that period are given in the time zone of the vehicle's agency (UTC when unknown).
    /// </summary>
    public bool IsActive(VehiclePosition vehicle, IReadOnlyDictionary<string, TimeZoneInfo> timeZoneInfoByAgencyId,
        out DateTimeOffset? start, out DateTimeOffset? end)
    {
        start = null;
        end = null;

        if (ActivePeriods.Count == 0)
        {
            return true;
        }

        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var period = ActivePeriods.FirstOrDefault(item => (item.Start ?? long.MinValue) <= now && now <= (item.End ?? long.MaxValue));
        if (period is null)
        {
            return false;
        }

        TimeZoneInfo? timeZone = null;
        if (!string.IsNullOrWhiteSpace(vehicle.AgencyId))
        {
            timeZoneInfoByAgencyId.TryGetValue(vehicle.AgencyId, out timeZone);
        }

        start = ToZonedTime(period.Start, timeZone);
        end = ToZonedTime(period.End, timeZone);
        return true;
    }

    private static DateTimeOffset? ToZonedTime(long? unixSeconds, TimeZoneInfo? timeZone)
    {
        if (unixSeconds is null)
        {
            return null;
        }

        var moment = DateTimeOffset.FromUnixTimeSeconds(unixSeconds.Value);
        return timeZone is null ? moment : TimeZoneInfo.ConvertTime(moment, timeZone);
    }
}

/// <summary>An active period of an alert, in Unix seconds; an open bound is null.</summary>
public record MTActivePeriod(long? Start, long? End);
