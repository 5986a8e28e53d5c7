// Stand-in for the maker's library Prireto.Common.DataAccess (not served by any registry): a property (icon, image, place) attached to an object such as a stop.
namespace Prireto.Common.DataAccess.Domain;

public class ObjectProperty
{
    public long Id { get; set; }
    public string EntityId { get; set; } = string.Empty;
    public string PropertyName { get; set; } = string.Empty;
    public string? PropertyDescription { get; set; }
    public string? PropertyType { get; set; }
    public string? IconUrl { get; set; }
    public string? ImageUrl { get; set; }
    public string? Longitude { get; set; }
    public string? Latitude { get; set; }
    public int? Sequence { get; set; }
    public bool? IsVisible { get; set; }
}
