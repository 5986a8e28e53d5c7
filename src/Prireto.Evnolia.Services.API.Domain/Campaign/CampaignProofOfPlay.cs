/*
 * Shapes for campaign proof of play: a single reported play, the split of submitted ids into
 * successes and errors, and play counts per campaign for the current and the previous week.
 */
namespace Prireto.Evnolia.Services.API.Domain.Campaign;

/// <summary>A play of a campaign on a display, as reported by a vehicle.</summary>
public class CampaignProofOfPlay
{
    public string Id { get; set; } = string.Empty;
    public string VehicleId { get; set; } = string.Empty;
    public string CampaignId { get; set; } = string.Empty;
    public string CampaignName { get; set; } = string.Empty;
    /// <summary>
    /// Only the ids and the campaign name are required strings; every other field is nullable, so a
    /// report can omit route, GPS and stop data.
    /// </summary>
    public string? CampaignType { get; set; }
    public string? WindowPlayed { get; set; }
    public string? ContentSource { get; set; }
    public string? RouteLine { get; set; }
    public string? RouteColor { get; set; }
    public DateTime? StartTime { get; set; }
    public string? StartGps { get; set; }
    public string? StopPointStart { get; set; }
    public DateTime? StopTime { get; set; }
    public string? StopGps { get; set; }
    public string? StopPointStop { get; set; }
    public bool? IsOnRoute { get; set; }
}

public class CampaignProofOfPlayResponse
{
    public IList<string> SuccessIds { get; set; } = [];
    public IList<string> ErrorIds { get; set; } = [];
}

public class ProofOfPlayWeeklyResult
{
    public string CampaignId { get; set; } = string.Empty;
    /// <summary>
    /// The two weekly counts sit side by side so that callers can compare them; nothing here
    /// computes either count.
    /// </summary>
    public int CurrentWeek { get; set; }
    public int LastWeek { get; set; }
}
