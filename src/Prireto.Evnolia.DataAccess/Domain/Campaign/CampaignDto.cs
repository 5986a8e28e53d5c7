namespace Prireto.Evnolia.DataAccess.Domain.Campaign;

/// <summary>A campaign of the portal.</summary>
public class CampaignDto
{
    /// <summary>
    /// Id and Name default to empty strings, never null; Type may be null.
    /// </summary>
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? Type { get; set; }
}
