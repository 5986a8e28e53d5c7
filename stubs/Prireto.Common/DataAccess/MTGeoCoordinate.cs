// Stand-in for the maker's library Prireto.Common.DataAccess (not served by any registry): a point on the earth.
namespace Prireto.Common.DataAccess.Domain;

public class MTGeoCoordinate
{
    public MTGeoCoordinate(double latitude, double longitude, string name = "")
    {
        Latitude = latitude;
        Longitude = longitude;
        Name = name;
    }

    public double Latitude { get; }
    public double Longitude { get; }
    public string Name { get; }
}
