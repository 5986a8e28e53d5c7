/*
 * StopPropertyDto is a stop's media property as sent out, with non-null Sequence and IsVisible.
 * StopUpdateRequest carries only the property id, order and visibility, and has no stop id.
 */
namespace Prireto.Evnolia.Domain.Public;

/// <summary>A media property of a stop.</summary>
public class StopPropertyDto
{
    public int Id { get; set; }
    public string StopId { get; set; } = string.Empty;
    public long PropertyId { get; set; }
    public string? PropertyType { get; set; }
    public string? PropertyName { get; set; }
    public string? PropertyDescription { get; set; }
    public string IconUrl { get; set; } = string.Empty;
    public string IconThumbnailUrl { get; set; } = string.Empty;
    public string ImageUrl { get; set; } = string.Empty;
    public string ImageThumbnailUrl { get; set; } = string.Empty;
    /// <summary>
    /// Coordinates are strings defaulting to empty, while MediaProperty keeps them nullable.
    /// </summary>
    public string Longitude { get; set; } = string.Empty;
    public string Latitude { get; set; } = string.Empty;
    public bool IsVisible { get; set; }
    public int Sequence { get; set; }
}

/// <summary>A media property to attach to a stop.</summary>
public class StopUpdateRequest
{
    public long MediaPropertyId { get; set; }
    /// <summary>
    /// Sequence and IsVisible hold 0 and false when not set.
    /// </summary>
    public int Sequence { get; set; }
    public bool IsVisible { get; set; }
}
