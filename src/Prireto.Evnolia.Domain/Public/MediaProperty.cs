/*
 * MediaProperty holds a property's category, name, optional icon and image media with their ids,
 * coordinates and an active flag. MediaPropertyDto replaces the media objects with URL and
 * thumbnail URL strings.
 */
namespace Prireto.Evnolia.Domain.Public;

/// <summary>A property that can be shown for an object (a stop), with its icon and image.</summary>
public class MediaProperty
{
    public long Id { get; set; }
    public string Category { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    /// <summary>
    /// The id and navigation pair are both nullable, so a property may have no icon; the same holds
    /// for the image.
    /// </summary>
    public long? IconMediaId { get; set; }
    public Media? IconMedia { get; set; }
    public long? ImageMediaId { get; set; }
    public Media? ImageMedia { get; set; }
    /// <summary>
    /// Coordinates are kept as nullable strings, not numbers.
    /// </summary>
    public string? Latitude { get; set; }
    public string? Longitude { get; set; }
    public bool IsActive { get; set; }
}

public class MediaPropertyDto
{
    public long Id { get; set; }
    public string Category { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public long? IconMediaId { get; set; }
    public string IconUrl { get; set; } = string.Empty;
    public string IconThumbnailUrl { get; set; } = string.Empty;
    public long? ImageMediaId { get; set; }
    public string ImageUrl { get; set; } = string.Empty;
    public string ImageThumbnailUrl { get; set; } = string.Empty;
    public string? Latitude { get; set; }
    public string? Longitude { get; set; }
    public bool IsActive { get; set; }
}
