/*
 * Models a GNSS location message: a version string plus a position whose latitude and longitude
 * degrees are nullable, with speed over ground as a double and date and time kept as unparsed
 * strings.
 */
namespace Prireto.Evnolia.Domain.AVMS;

public class GnssLocationDelivery
{
    public GnssLocation GnssLocation { get; set; } = null!;
    public string Version { get; set; } = string.Empty;
}

public class GnssLocation
{
    public GnssLocationLatitude Latitude { get; set; } = null!;
    public GnssLocationLongitude Longitude { get; set; } = null!;
    public double SpeedOverGround { get; set; }
    public string Time { get; set; } = string.Empty;
    public string Date { get; set; } = string.Empty;
}

public class GnssLocationLatitude
{
    public double? Degree { get; set; }
}

public class GnssLocationLongitude
{
    public double? Degree { get; set; }
    public string Direction { get; set; } = string.Empty;
}
