// Stand-in for the maker's library Prireto.Integration.GTFS (not served by any registry): distances on the earth and along a shape.
namespace Prireto.Integration.GTFS.DataAccess.Domain;

public static class DistanceHelper
{
    /// <summary>The mean radius of the earth in meters.</summary>
    private const double EarthRadiusMeters = 6_371_008.8;

    /// <summary>The great-circle distance in meters between two points given in degrees (haversine formula).</summary>
    public static double HaversineDistance((double Latitude, double Longitude) from, (double Latitude, double Longitude) to)
    {
        var fromLatitude = ToRadians(from.Latitude);
        var toLatitude = ToRadians(to.Latitude);
        var deltaLatitude = toLatitude - fromLatitude;
        var deltaLongitude = ToRadians(to.Longitude - from.Longitude);

        var a = Math.Pow(Math.Sin(deltaLatitude / 2), 2) +
                Math.Cos(fromLatitude) * Math.Cos(toLatitude) * Math.Pow(Math.Sin(deltaLongitude / 2), 2);
        return 2 * EarthRadiusMeters * Math.Asin(Math.Min(1, Math.Sqrt(a)));
    }

    /// <summary>How far along <paramref name="shape"/>, in meters from its first point, the point of the shape nearest to
    /// <paramref name="point"/> lies. Each segment is searched in a local flat projection around its start; 0 for a shape
    /// of fewer than two points.</summary>
    public static double GetShapePointDistance(ShapePoint point, IReadOnlyList<ShapePoint> shape)
    {
        if (shape.Count < 2)
        {
            return 0;
        }

        var bestOffset = double.MaxValue;
        var bestDistance = 0d;
        var travelled = 0d;

        for (var i = 0; i < shape.Count - 1; i++)
        {
            var start = shape[i];
            var end = shape[i + 1];
            var segmentLength = HaversineDistance((start.Latitude, start.Longitude), (end.Latitude, end.Longitude));

            var (endX, endY) = ToLocalMeters(start, end);
            var (pointX, pointY) = ToLocalMeters(start, point);
            var squaredLength = endX * endX + endY * endY;
            var fraction = squaredLength > 0 ? Math.Clamp((pointX * endX + pointY * endY) / squaredLength, 0, 1) : 0;

            var offsetX = pointX - fraction * endX;
            var offsetY = pointY - fraction * endY;
            var offset = Math.Sqrt(offsetX * offsetX + offsetY * offsetY);

            if (offset < bestOffset)
            {
                bestOffset = offset;
                bestDistance = travelled + fraction * segmentLength;
            }

            travelled += segmentLength;
        }

        return bestDistance;
    }

    /// <summary>East and north of <paramref name="origin"/>, in meters, of <paramref name="target"/> (equirectangular projection).</summary>
    private static (double X, double Y) ToLocalMeters(ShapePoint origin, ShapePoint target)
    {
        var x = ToRadians(target.Longitude - origin.Longitude) * Math.Cos(ToRadians(origin.Latitude)) * EarthRadiusMeters;
        var y = ToRadians(target.Latitude - origin.Latitude) * EarthRadiusMeters;
        return (x, y);
    }

    private static double ToRadians(double degrees) => degrees * Math.PI / 180;
}
