// Stand-in for the maker's library Prireto.Integration.GTFS (not served by any registry): the operators' depot fences.
// The fences are plain polygons around each operator's bus bases, drawn from public maps, not the maker's surveyed ones.
using Prireto.Common.DataAccess.Domain;
using Prireto.Integration.GTFS.Interfaces;

namespace Prireto.Integration.GTFS.Utils
{
    public abstract class DepotFencesBase : IDepotFences
    {
        protected abstract IReadOnlyList<(double Latitude, double Longitude)[]> Fences { get; }

        public bool IsInDepot(MTGeoCoordinate point) => Fences.Any(fence => Contains(fence, point.Latitude, point.Longitude));

        // Ray casting: a point is inside when a ray from it crosses the fence an odd number of times.
        private static bool Contains((double Latitude, double Longitude)[] fence, double latitude, double longitude)
        {
            var inside = false;
            for (int i = 0, j = fence.Length - 1; i < fence.Length; j = i++)
            {
                var (latI, lonI) = fence[i];
                var (latJ, lonJ) = fence[j];
                if ((latI > latitude) != (latJ > latitude) &&
                    longitude < (lonJ - lonI) * (latitude - latI) / (latJ - latI) + lonI)
                {
                    inside = !inside;
                }
            }

            return inside;
        }
    }

    /// <summary>VIA Metropolitan Transit (San Antonio) bus bases.</summary>
    public class ViaDepotFences : DepotFencesBase
    {
        protected override IReadOnlyList<(double Latitude, double Longitude)[]> Fences { get; } =
        [
            [(29.4395, -98.5015), (29.4395, -98.4960), (29.4350, -98.4960), (29.4350, -98.5015)],
            [(29.3890, -98.5650), (29.3890, -98.5580), (29.3840, -98.5580), (29.3840, -98.5650)],
            [(29.5450, -98.3930), (29.5450, -98.3870), (29.5410, -98.3870), (29.5410, -98.3930)]
        ];
    }

    /// <summary>King County Metro (Seattle) bus bases.</summary>
    public class KcmDepotFences : DepotFencesBase
    {
        protected override IReadOnlyList<(double Latitude, double Longitude)[]> Fences { get; } =
        [
            [(47.5925, -122.3290), (47.5925, -122.3230), (47.5880, -122.3230), (47.5880, -122.3290)],
            [(47.7390, -122.2990), (47.7390, -122.2920), (47.7350, -122.2920), (47.7350, -122.2990)],
            [(47.4870, -122.2270), (47.4870, -122.2200), (47.4830, -122.2200), (47.4830, -122.2270)]
        ];
    }
}
