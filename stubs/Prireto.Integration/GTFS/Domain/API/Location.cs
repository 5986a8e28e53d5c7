// Stand-in for the maker's library Prireto.Integration.GTFS (not served by any registry): where a vehicle is.
namespace Prireto.Integration.GTFS.Domain.API;

public class Location
{
    public double Latitude { get; set; }
    public double Longitude { get; set; }
    public double Bearing { get; set; }
    public double Speed { get; set; }
}
