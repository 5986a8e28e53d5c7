// Stand-in for the maker's library Prireto.Integration.NDOV (not served by any registry): the NDOV state of a vehicle.
namespace Prireto.Integration.NDOV.Domain.API;

public class NdovState
{
    public int VehicleNo { get; set; }

    /// <summary>The last KV6 message type of the vehicle (<c>ARRIVAL</c>, <c>ONROUTE</c>, <c>END</c>, ...).</summary>
    public string State { get; set; } = string.Empty;

    /// <summary>Dutch local time of the last message while on a journey.</summary>
    public DateTime LastOnline { get; set; }

    /// <summary>Dutch local time of the last end of a journey.</summary>
    public DateTime LastOffline { get; set; }
}
