/*
 * Tests the vehicle read store behind IOdooCqrsDataAccessServices, together with
 * IOdooVehicleServices, which loads from it. Each test uses a GUID-based id or name, so it meets
 * no other test's data.
 */
using Microsoft.EntityFrameworkCore;
using Prireto.Evnolia.Services.API.Interfaces.Vehicle;
using Prireto.Integration.Odoo.API.Domain.Vehicle;
using Prireto.Integration.Odoo.DataAccess.Interfaces;
using Prireto.Integration.Odoo.DataAccess.PostgreSQL.Interfaces;

namespace Prireto.Evnolia.Tests;

/// <summary>The Odoo CQRS read store in PostgreSQL, on vehicles with unique ids each test removes.</summary>
[Collection(HostCollection.Name)]
public class OdooTests(HostFixture host)
{
    [Fact]
    public async Task Stored_vehicle_loads_by_operator_and_by_name_as_last_updated()
    {
        // The "N" format gives 32 hex digits without hyphens.
        var id = $"odoo-test-{Guid.NewGuid():N}";
        var vehicle = new Vehicle { Id = id, VehicleNo = "4711", Name = $"VIA-BUS-{id}", OperatorKey = "VIA", VehicleType = "Bus" };
        try
        {
            var store = host.Get<IOdooCqrsDataAccessServices>();
            await store.AddOrUpdateVehicleAsync(vehicle);
            vehicle.VehicleType = "Nabi";
            vehicle.ConnectedDevices = [new ConnectedDevice { Id = "r5", DeviceType = "R5", SerialNo = "SN-1" }];
            // A second call with the same Id updates the row, so the loads below must show the
            // later values.
            await store.AddOrUpdateVehicleAsync(vehicle);

            var odooVehicles = host.Get<IOdooVehicleServices>();
            // Single with a predicate, because other vehicles of operator VIA can exist in the
            // store.
            var byOperator = Assert.Single(await odooVehicles.LoadByOperatorAsync("VIA"), x => x.Id == id);
            Assert.Equal("Nabi", byOperator.VehicleType);
            var byName = await odooVehicles.LoadByVehicleNameAsync("VIA", vehicle.Name);
            Assert.Equal("4711", byName.VehicleNo);
            Assert.Equal("SN-1", Assert.Single(byName.ConnectedDevices).SerialNo);
        }
        finally
        {
            using var context = host.Get<IOdooCqrsDataContextFactory>().Create();
            // Deletes by the test's own id even when an assertion failed.
            await context.Vehicles.Where(x => x.Id == id).ExecuteDeleteAsync();
        }
    }

    [Fact]
    public async Task Vehicle_Odoo_does_not_know_loads_as_null()
    {
        // VehicleStatusServices.LoadByVehicleNameAsync answers null for such a vehicle
        var vehicle = await host.Get<IOdooVehicleServices>().LoadByVehicleNameAsync("VIA", $"VIA-BUS-{Guid.NewGuid():N}");

        // The name carries a new GUID, so no stored vehicle matches it.
        Assert.Null(vehicle);
    }
}
