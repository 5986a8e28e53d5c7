// Stand-in for the maker's library Prireto.Common.DataAccess (not served by any registry): a point on the earth,
// optionally the point of a stop (its id and sequence on the trip).
namespace Prireto.Common.DataAccess.Domain;

public class MTGeoCoordinate
{
    public MTGeoCoordinate(double latitude, double longitude, string name = "")
    {
        Latitude = latitude;
        Longitude = longitude;
        Name = name;
    }

    public MTGeoCoordinate(string id, int sequence, double latitude, double longitude)
        : this(latitude, longitude)
    {
        Id = id;
        Sequence = sequence;
    }

    public string Id { get; } = string.Empty;
    public int Sequence { get; }
    public double Latitude { get; }
    public double Longitude { get; }
    public string Name { get; }
}
