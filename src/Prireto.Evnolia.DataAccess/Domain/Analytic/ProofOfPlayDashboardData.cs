/*
 * Two shapes of proof of play results: a single play row for the dashboard, whose nullable fields
 * allow a play with missing values, and a grouped summary that counts and times the plays of one
 * vehicle, campaign, window and content source.
 */
namespace Prireto.Evnolia.DataAccess.Domain.Analytic;

/// <summary>A play of a campaign as shown on the proof of play dashboard.</summary>
public class ProofOfPlayDashboardData
{
    public string VehicleId { get; set; } = string.Empty;
    public string? Display { get; set; }
    public string CampaignId { get; set; } = string.Empty;
    public string? CampaignName { get; set; }
    public string? CampaignType { get; set; }
    public string? WindowPlayed { get; set; }
    public string? ContentSource { get; set; }
    public DateTime? StartTimeUtc { get; set; }
    public DateTime? StopTimeUtc { get; set; }
    /// <summary>
    /// Nullable, so a play without a known duration can still be listed.
    /// </summary>
    public double? TotalSeconds { get; set; }
    public string? StartGps { get; set; }
    public string? StopGps { get; set; }
    public string? StopPointStart { get; set; }
    public string? StopPointStop { get; set; }
    public string? RouteLine { get; set; }
    public string? RouteColor { get; set; }
}

/// <summary>The plays of a campaign on a vehicle, window and content, grouped.</summary>
public class ProofOfPlayGroupedResultDto
{
    public string? VehicleId { get; set; }
    public string? CampaignId { get; set; }
    public string? WindowPlayed { get; set; }
    public string? ContentSource { get; set; }
    /// <summary>
    /// A long rather than a DateTime, so callers convert it themselves; MaxStopDate below is held
    /// the same way.
    /// </summary>
    public long MinStartDate { get; set; }
    public long MaxStopDate { get; set; }
    public string? RouteLines { get; set; }
    public string? RouteColors { get; set; }
    public long TotalPlayed { get; set; }
    public double TotalSeconds { get; set; }
}
