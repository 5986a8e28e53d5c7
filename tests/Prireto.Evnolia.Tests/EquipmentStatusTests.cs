/*
 * Checks the equipment status report through the shared host. The first test stores a vehicle with
 * a single monitor device and loads the report for its operator. It then reads the "Vehicles",
 * "Vehicle Status" and "Messages" tables and deletes the vehicle in a finally block. The second
 * test calls the modules getter directly on an address that answers nothing and checks the empty
 * result and the recorded failure.
 */
using System.Data;
using Microsoft.EntityFrameworkCore;
using Prireto.Evnolia.Services.API.Interfaces;
using Prireto.Evnolia.Services.API.Services;
using Prireto.Integration.Odoo.API.Domain.Vehicle;
using Prireto.Integration.Odoo.DataAccess.Interfaces;
using Prireto.Integration.Odoo.DataAccess.PostgreSQL.Interfaces;

namespace Prireto.Evnolia.Tests;

/// <summary>
/// The equipment status report of VIA on an Odoo vehicle 4101 of the test (removed after it): the FortiGate (stubs/www/fortigate)
/// has tunnel and account VIA-4101-1 at 127.0.0.2, the AWS CHR (stubs/device/answers/mikrotik-*) connection and account
/// mnpx4101_1, and the screen at 127.0.0.2 lists its modules (stubs/device/answers/mcu-modules.answer).
/// </summary>
[Collection(HostCollection.Name)]
public class EquipmentStatusTests(HostFixture host)
{
    /// <summary>
    /// Picks the first row of the named table whose VehicleName matches. First throws when no row
    /// matches, so a missing vehicle fails the test instead of returning null.
    /// </summary>
    private static DataRow Row(DataSet report, string table, string vehicleName) =>
        report.Tables[table]!.Rows.Cast<DataRow>().First(x => (string)x["VehicleName"] == vehicleName);

    [Fact]
    public async Task Report_shows_the_screens_tunnels_and_modules_and_the_missing_accounts()
    {
        // A fresh id per run keeps this vehicle apart from others, and the delete in finally is
        // keyed on it.
        var id = $"equipment-test-{Guid.NewGuid():N}";
        try
        {
            // Only one monitor is declared, at position 1, so the report is expected to show the
            // second screen's columns empty and its tunnels offline.
            await host.Get<IOdooCqrsDataAccessServices>().AddOrUpdateVehicleAsync(new Vehicle
            {
                Id = id, VehicleNo = "4101", Name = "VIA-4101", OperatorKey = "VIA", VehicleType = "Bus",
                ConnectedDevices = [new ConnectedDevice { IsMonitor = true, DeviceType = "mon", Position = 1, DeviceIdentifier = "mon-1" }]
            });

            var report = await host.Get<IEquipmentStatusServices>().LoadReportByOperatorAsync("VIA");

            var line = Row(report, "Vehicles", "VIA-4101");
            // Comparing as a tuple shows all three values in one failure message; the empty
            // Scr_2_Address matches the single declared monitor.
            Assert.Equal(("127.0.0.2", "mcu-2.4.1, tft-1.8.0", ""), (line["Scr_1_Address"], line["Scr_1_Modules"], line["Scr_2_Address"]));
            var status = Row(report, "Vehicle Status", "VIA-4101");
            Assert.Equal(("Online", "Online", "NOT ONLINE", "NOT ONLINE"),
                (status["Scr_1_VPN_A_Connected"], status["Scr_1_VPN_B_Connected"], status["Scr_2_VPN_A_Connected"], status["Scr_2_VPN_B_Connected"]));
            // Messages are filtered by the generated VehicleId, not by name, so messages about
            // other vehicles of the operator cannot satisfy or break the assertions.
            var messages = report.Tables["Messages"]!.Rows.Cast<DataRow>().Where(x => (string)x["VehicleId"] == id).Select(x => (string)x["Message"]).ToList();
            Assert.Contains(messages, x => x.StartsWith("AWS Account mnpx4101_2 is missing"));
            Assert.Contains(messages, x => x.StartsWith("Fortigate Account VIA-4101-2 is missing"));
            // The accounts ending in _1 and -1 exist behind the host, so no missing-account
            // message may name them.
            Assert.DoesNotContain(messages, x => x.Contains("mnpx4101_1") || x.Contains("VIA-4101-1"));
        }
        finally
        {
            using var context = host.Get<IOdooCqrsDataContextFactory>().Create();
            // ExecuteDeleteAsync deletes in the database without loading the entity, and it runs
            // even when an assertion above failed.
            await context.Vehicles.Where(x => x.Id == id).ExecuteDeleteAsync();
        }
    }

    [Fact]
    public async Task Screen_that_cannot_be_reached_has_no_modules_and_is_named_a_failed_address()
    {
        // The getter keeps failed addresses in static state, so it is reset first; otherwise
        // addresses from earlier calls would also be in the list compared below.
        ModulesDeliveryGetter.Reset();

        // An address that cannot be reached gives an empty string, not an exception.
        Assert.Equal("", await ModulesDeliveryGetter.GetAsync("127.0.0.3", "device", "device"));

        // After the reset, the unreachable address is the only recorded failure.
        Assert.Equal(["127.0.0.3"], ModulesDeliveryGetter.GetFailedAddresses());
    }
}
