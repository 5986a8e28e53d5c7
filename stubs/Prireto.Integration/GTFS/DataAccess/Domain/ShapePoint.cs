// Stand-in for the maker's library Prireto.Integration.GTFS (not served by any registry): a point of a shape.
namespace Prireto.Integration.GTFS.DataAccess.Domain;

public record ShapePoint(double Latitude, double Longitude);
