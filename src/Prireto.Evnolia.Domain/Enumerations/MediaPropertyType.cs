/*
 * Nine named values, from Facilities to Others, for grouping media properties.
 */
namespace Prireto.Evnolia.Domain.Enumerations;

public enum MediaPropertyType
{
    Facilities,
    Location,
    Services,
    Accessibility,
    Safety,
    Amenities,
    Operational,
    Restrictions,
    Others
}
