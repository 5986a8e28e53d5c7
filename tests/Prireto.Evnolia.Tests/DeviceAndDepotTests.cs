/*
 * Checks two host services: the device filter list loaded from the resources file, and the depot
 * check, which answers true only for coordinates inside the configured operator's fences.
 */
using Prireto.Common.DataAccess.Domain;
using Prireto.Evnolia.Services.API.Interfaces;
using Prireto.Evnolia.Services.API.Interfaces.Vehicle;

namespace Prireto.Evnolia.Tests;

[Collection(HostCollection.Name)]
public class DeviceAndDepotTests(HostFixture host)
{
    [Fact]
    public async Task Device_filter_list_comes_from_the_resources_file()
    {
        var list = await host.Get<IDeviceFilterService>().GetListAsync();

        Assert.Equal(["4101", "4102"], list.Select(x => x.VehicleNumber));
    }

    [Fact]
    public void Depot_check_uses_the_fences_of_the_configured_operator()
    {
        var depot = host.Get<IDepotInformationServices>();

        // The two true points use the two overloads, separate latitude and longitude and a
        // coordinate object. The first false point lies about 0.063 degrees, roughly 7 km, north
        // of the first.
        Assert.True(depot.IsInDepot(29.437, -98.499));
        Assert.True(depot.IsInDepot(new MTGeoCoordinate(29.386, -98.561)));
        Assert.False(depot.IsInDepot(29.500, -98.499));
        // A King County Metro base is no depot for VIA
        Assert.False(depot.IsInDepot(47.590, -122.326));
    }
}
