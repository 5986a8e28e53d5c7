// Stand-in for the maker's library Prireto.Integration.NDOV (not served by any registry): a vehicle's position as NDOV (KV6) reports it.
using Prireto.Integration.GTFS.Domain.API;

namespace Prireto.Integration.NDOV.Domain.API;

public class VehiclePosition
{
    public string VehicleLabel { get; set; } = string.Empty;
    public Location Location { get; set; } = new();
}
