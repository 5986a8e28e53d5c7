// Stand-in for the maker's library Prireto.Integration.Odoo (not served by any registry): what follows from a vehicle's data.
namespace Prireto.Integration.Odoo.API.Domain.Extensions;

public static class VehicleExtensions
{
    /// <summary>The number of on-board routers (devices with a VPN account): 3 on a Nabi, 2 on any other type.</summary>
    public static int GetDeviceCount(this Vehicle.Vehicle vehicle) =>
        vehicle.VehicleType.Contains("Nabi", StringComparison.InvariantCultureIgnoreCase) ? 3 : 2;
}
