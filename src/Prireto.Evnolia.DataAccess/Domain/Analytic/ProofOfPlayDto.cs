/*
 * A stored play as one flat record: every text field defaults to an empty string instead of null,
 * unlike the dashboard row, and both times are plain DateTime values that stay at
 * DateTime.MinValue when not set.
 */
namespace Prireto.Evnolia.DataAccess.Domain.Analytic;

/// <summary>A stored play of a campaign on a display.</summary>
public class ProofOfPlayDto
{
    public string Id { get; set; } = string.Empty;
    public string VehicleId { get; set; } = string.Empty;
    public string CampaignId { get; set; } = string.Empty;
    public string CampaignName { get; set; } = string.Empty;
    public string CampaignType { get; set; } = string.Empty;
    public string WindowPlayed { get; set; } = string.Empty;
    public string ContentSource { get; set; } = string.Empty;
    public string RouteLine { get; set; } = string.Empty;
    public string RouteColor { get; set; } = string.Empty;
    public DateTime StartTime { get; set; }
    public string StartGps { get; set; } = string.Empty;
    public string StopPointStart { get; set; } = string.Empty;
    public DateTime StopTime { get; set; }
    public string StopGps { get; set; } = string.Empty;
    public string StopPointStop { get; set; } = string.Empty;
    /// <summary>
    /// A plain flag stored with the play; it defaults to false.
    /// </summary>
    public bool IsOnRoute { get; set; }
}
