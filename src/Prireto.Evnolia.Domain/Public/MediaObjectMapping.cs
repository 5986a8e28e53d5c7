/*
 * Links a media property to an object by entity type and string id, with a Sequence for order and
 * a visibility flag. The two other classes are flat views that carry the property's type, name,
 * description, and icon and image URLs beside the link; the DTO also carries coordinates.
 */
namespace Prireto.Evnolia.Domain.Public;

/// <summary>A media property attached to an object (entity type and id), in order.</summary>
public class MediaObjectMapping
{
    public int Id { get; set; }
    public string EntityType { get; set; } = string.Empty;
    public string EntityId { get; set; } = string.Empty;
    public long MediaPropertyId { get; set; }
    /// <summary>
    /// This is the navigation to the property named by MediaPropertyId. It is initialised with
    /// null!, so it stays null until loaded or assigned.
    /// </summary>
    public MediaProperty MediaProperty { get; set; } = null!;
    public int Sequence { get; set; }
    public bool IsVisible { get; set; }
}

public class MediaObjectMappingDto
{
    public int Id { get; set; }
    public string EntityType { get; set; } = string.Empty;
    public string EntityId { get; set; } = string.Empty;
    public long MediaPropertyId { get; set; }
    public string? MediaPropertyType { get; set; }
    public string? MediaPropertyName { get; set; }
    public string? MediaPropertyDescription { get; set; }
    public string IconUrl { get; set; } = string.Empty;
    public string IconThumbnailUrl { get; set; } = string.Empty;
    public string ImageUrl { get; set; } = string.Empty;
    public string ImageThumbnailUrl { get; set; } = string.Empty;
    public string Longitude { get; set; } = string.Empty;
    public string Latitude { get; set; } = string.Empty;
    /// <summary>
    /// Sequence and IsVisible are nullable here, unlike in MediaObjectMapping, so a view can carry
    /// no sequence or visibility.
    /// </summary>
    public int? Sequence { get; set; }
    public bool? IsVisible { get; set; }
}

/// <summary>A media property of an object, keyed by the object's id.</summary>
public class MediaDataProperty
{
    public string Key { get; set; } = string.Empty;
    public long PropertyId { get; set; }
    public string? PropertyType { get; set; }
    public string? PropertyName { get; set; }
    public string? PropertyDescription { get; set; }
    /// <summary>
    /// URL strings default to empty rather than null, so an unset icon or image reads as an empty
    /// string.
    /// </summary>
    public string IconUrl { get; set; } = string.Empty;
    public string IconThumbnailUrl { get; set; } = string.Empty;
    public string ImageUrl { get; set; } = string.Empty;
    public string ImageThumbnailUrl { get; set; } = string.Empty;
}
