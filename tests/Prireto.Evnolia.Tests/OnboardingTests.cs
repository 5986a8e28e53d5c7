/*
 * Integration tests for the onboarding asset type and vehicle group services: create, find,
 * update, delete, and Excel export and import. Every name or short name a test writes contains an
 * eight-character tag of its own. The tag lets filters see only this instance's rows, and
 * RemoveOurRows deletes them after each test and between an export and its re-import. OnlyOurRows
 * blanks other rows in an exported workbook, and Workbook builds import files from string rows.
 */
using ClosedXML.Excel;
using Microsoft.EntityFrameworkCore;
using Prireto.Common.Core.Enums;
using Prireto.Evnolia.Services.API.Domain.Onboarding.AssetType;
using Prireto.Evnolia.Services.API.Domain.Onboarding.VehicleGroup;
using Prireto.Evnolia.Services.API.Interfaces.Onboarding;
using Prireto.Onboarding.DataAccess.PostgreSQL.Interfaces;

namespace Prireto.Evnolia.Tests;

/// <summary>The onboarding asset types and vehicle groups (schema onboarding); each test's rows carry its own tag and are removed after it.</summary>
[Collection(HostCollection.Name)]
public class OnboardingTests(HostFixture host) : IAsyncLifetime
{
    /// <summary>
    /// The first 8 hex digits of a new GUID.
    /// </summary>
    private readonly string _unique = Guid.NewGuid().ToString("N")[..8];
    /// <summary>
    /// Base of the vehicle-number range [n, n+9] the asset types use.
    /// </summary>
    private readonly int _vehicleNo = Random.Shared.Next(1_000_000, 1_000_000_000);

    private IAssetTypeServices AssetTypes => host.Get<IAssetTypeServices>();
    private IVehicleGroupServices VehicleGroups => host.Get<IVehicleGroupServices>();

    public Task InitializeAsync() => Task.CompletedTask;

    public Task DisposeAsync() => RemoveOurRows();

    private async Task RemoveOurRows()
    {
        await using var context = host.Get<IOnboardingDataContextFactory>().Create();
        // Asset types are found by the tag in their short name, vehicle groups by the tag in their
        // name.
        await context.AssetTypes.Where(x => x.ShortName.Contains(_unique)).ExecuteDeleteAsync();
        await context.VehicleGroups.Where(x => x.Name.Contains(_unique)).ExecuteDeleteAsync();
    }

    /// <summary>
    /// Without minVehicleNo both range bounds are null; null + 9 stays null. With 500 the range is
    /// "500" to "509".
    /// </summary>
    private AssetTypeRequest AssetType(string shortName, string fleetIds, int? minVehicleNo = null) =>
        new("Bus", "Citaro", "Mercedes", "O530", "City", "Line", "VIA", "2019", fleetIds, shortName, "3", "P-1",
            minVehicleNo?.ToString(), (minVehicleNo + 9)?.ToString());

    [Fact]
    public async Task Asset_type_is_created_found_updated_and_deleted()
    {
        var created = await AssetTypes.CreateAssetTypeAsync(
            new AssetTypeRequest("Bus", "Citaro", null, null, null, null, "VIA", null, null, $"C-{_unique}", "2", null,
                $"{_vehicleNo}", $"{_vehicleNo + 9}"));
        Assert.Equal(ResponseLevel.Success, created.ResponseLevel);
        var id = created.Value.Id;

        // n + 4 lies inside the range [n, n+9], so the search by vehicle number finds this type by
        // its range.
        var byVehicle = await AssetTypes.LoadAssetTypesAsync(new AssetTypeFilterRequest { VehicleNumber = $"{_vehicleNo + 4}" });
        Assert.Equal(id, Assert.Single(byVehicle.Value.Items).Id);

        var updated = await AssetTypes.UpdateAssetTypeAsync(AssetType($"U-{_unique}", $"A{_unique}, B{_unique}"), id);
        Assert.Equal(ResponseLevel.Success, updated.ResponseLevel);
        var found = await AssetTypes.GetAssetTypeByIdAsync(id);
        // The update request has no range, so MinVehicleNo is cleared to null.
        Assert.Equal(("Mercedes", $"U-{_unique}", (string?)null), (found.Value.Brand, found.Value.ShortName, found.Value.MinVehicleNo));
        // Lower-case "b" plus the tag still matches the fleet id "B" plus the tag written in the
        // update.
        var byFleetId = await AssetTypes.LoadAssetTypesAsync(new AssetTypeFilterRequest { VehicleNumber = $"b{_unique}", Concession = "VIA" });
        Assert.Equal(id, Assert.Single(byFleetId.Value.Items).Id);

        Assert.True((await AssetTypes.DeleteAssetTypeAsync(id)).Value);
        Assert.Empty((await AssetTypes.LoadAssetTypesAsync(new AssetTypeFilterRequest { Name = _unique })).Value.Items);
    }

    [Fact]
    public async Task Asset_type_with_a_short_name_or_range_already_taken_is_refused()
    {
        // The first type, with the tag in its short name and a range starting at n.
        await AssetTypes.CreateAssetTypeAsync(AssetType($"D-{_unique}", "", _vehicleNo));

        // The short name differs only in case, and the range is the same. Both clashes are
        // reported in one Warning, and no second row is stored.
        var duplicate = await AssetTypes.CreateAssetTypeAsync(AssetType($"d-{_unique}", "", _vehicleNo));

        Assert.Equal(ResponseLevel.Warning, duplicate.ResponseLevel);
        Assert.Contains($"Short Name 'd-{_unique}' already exists", duplicate.Message);
        Assert.Contains($"Min Vehicle No '{_vehicleNo}' already exists", duplicate.Message);
        Assert.Single((await AssetTypes.LoadAssetTypesAsync(new AssetTypeFilterRequest { Name = _unique })).Value.Items);
    }

    [Fact]
    public async Task Asset_types_exported_to_Excel_import_again()
    {
        await AssetTypes.CreateAssetTypeAsync(AssetType($"E1-{_unique}", $"F{_unique}"));
        await AssetTypes.CreateAssetTypeAsync(AssetType($"E2-{_unique}", "", _vehicleNo));
        var before = (await AssetTypes.LoadAssetTypesAsync(new AssetTypeFilterRequest { Name = _unique })).Value.Items;
        var exported = await AssetTypes.ExportAssetTypesAsync();
        // The rows are removed first, so the import recreates them instead of refusing them as
        // existing.
        await RemoveOurRows();

        var imported = await AssetTypes.ImportAssetTypesAsync(OnlyOurRows(exported.Value));

        Assert.Equal(ResponseLevel.Success, imported.ResponseLevel);
        Assert.True(imported.Value.IsValid);
        var after = (await AssetTypes.LoadAssetTypesAsync(new AssetTypeFilterRequest { Name = _unique })).Value.Items;
        // Re-imported rows get new Ids, so Id is set to 0 on both sides before comparing the
        // remaining fields.
        Assert.Equal(before.Select(x => x with { Id = 0 }), after.Select(x => x with { Id = 0 }));
    }

    [Fact]
    public async Task Asset_type_import_with_bad_rows_reports_them_and_stores_nothing()
    {
        // Row 1 repeats row 0's short name. Row 2 has an empty Type, fleet ids together with a min
        // vehicle number, and quantity "x".
        var file = Workbook(
            ["Class", "Type", "ShortName", "FleetIds", "MinVehicleNo", "MaxVehicleNo", "OverallQuantity"],
            ["Bus", "Citaro", $"I-{_unique}", $"F{_unique}", "", "", "1"],
            ["Bus", "Citaro", $"I-{_unique}", "", $"{_vehicleNo}", $"{_vehicleNo + 1}", "1"],
            ["Bus", "", $"J-{_unique}", $"G{_unique}", "1", "", "x"]);

        var imported = await AssetTypes.ImportAssetTypesAsync(file);

        Assert.Equal(ResponseLevel.Warning, imported.ResponseLevel);
        // Errors per data row: none, one and three. Two of row 2's messages are checked by text.
        Assert.Equal([0, 1, 3], imported.Value.Rows.Select(x => x.Errors.Count));
        Assert.Contains("Type cannot be empty", imported.Value.Rows[2].Errors);
        Assert.Contains("Fleet IDs cannot be provided together with Min Vehicle No or Max Vehicle No", imported.Value.Rows[2].Errors);
        // The bad rows keep even the valid first row from being stored.
        Assert.Empty((await AssetTypes.LoadAssetTypesAsync(new AssetTypeFilterRequest { Name = _unique })).Value.Items);

        // A file that is no workbook at all is refused the same way
        var notExcel = await AssetTypes.ImportAssetTypesAsync(new MemoryStream("Class,Type\nBus,Citaro\n"u8.ToArray()));
        Assert.Equal((ResponseLevel.Warning, 0), (notExcel.ResponseLevel, notExcel.Value.Rows.Count));
    }

    [Fact]
    public async Task Vehicle_group_is_created_found_updated_and_deleted()
    {
        var created = await VehicleGroups.CreateVehicleGroupAsync(new VehicleGroupRequest { Name = $"Group-{_unique}" });
        var id = created.Value.Id;

        var updated = await VehicleGroups.UpdateVehicleGroupAsync(new VehicleGroupRequest { Name = $"Depot-{_unique}", Description = "North" }, id);
        Assert.Equal(ResponseLevel.Success, updated.ResponseLevel);
        Assert.Equal(new VehicleGroupResponse(id, $"Depot-{_unique}", "North"), (await VehicleGroups.GetVehicleGroupByIdAsync(id)).Value);
        // Upper-case "DEPOT" and the fragment "nor" still match, so both filters ignore case, and
        // the description filter matches a part.
        var listed = await VehicleGroups.LoadVehicleGroupsAsync(new VehicleGroupFilterRequest { Name = $"DEPOT-{_unique}", Description = "nor" });
        Assert.Equal(id, Assert.Single(listed.Value.Items).Id);

        Assert.True((await VehicleGroups.DeleteVehicleGroupAsync(id)).Value);
        Assert.Empty((await VehicleGroups.LoadVehicleGroupsAsync(new VehicleGroupFilterRequest { Name = _unique })).Value.Items);
    }

    [Fact]
    public async Task Vehicle_groups_exported_to_Excel_import_again()
    {
        await VehicleGroups.CreateVehicleGroupAsync(new VehicleGroupRequest { Name = $"North-{_unique}", Description = "Depot north" });
        await VehicleGroups.CreateVehicleGroupAsync(new VehicleGroupRequest { Name = $"South-{_unique}" });
        var exported = await VehicleGroups.ExportVehicleGroupsAsync();
        await RemoveOurRows();

        var imported = await VehicleGroups.ImportVehicleGroupsAsync(OnlyOurRows(exported.Value));

        Assert.Equal(ResponseLevel.Success, imported.ResponseLevel);
        var after = (await VehicleGroups.LoadVehicleGroupsAsync(new VehicleGroupFilterRequest { Name = _unique })).Value.Items;
        // A group created without a description exports and imports again as "".
        Assert.Equal([($"North-{_unique}", "Depot north"), ($"South-{_unique}", "")], after.Select(x => (x.Name, x.Description)));
    }

    [Fact]
    public async Task Vehicle_group_import_with_bad_rows_reports_them_and_stores_nothing()
    {
        await VehicleGroups.CreateVehicleGroupAsync(new VehicleGroupRequest { Name = $"Old-{_unique}" });
        // Rows: one valid, one repeating it in another case, one that clashes with the stored
        // "Old" group in another case, and one without a name.
        var file = Workbook(["Name", "Description"], [$"New-{_unique}", "ok"], [$"NEW-{_unique}", ""], [$"old-{_unique}", ""], ["", "no name"]);

        var imported = await VehicleGroups.ImportVehicleGroupsAsync(file);

        Assert.Equal(ResponseLevel.Warning, imported.ResponseLevel);
        Assert.Equal([[], [$"Duplicate name 'NEW-{_unique}' in file"], [$"Vehicle group 'old-{_unique}' already exists"], ["Name cannot be empty"]],
            imported.Value.Rows.Select(x => x.Errors));
        // Only the stored "Old" group is there, so the valid first row was not stored either.
        Assert.Single((await VehicleGroups.LoadVehicleGroupsAsync(new VehicleGroupFilterRequest { Name = _unique })).Value.Items);
    }

    [Fact]
    public async Task Unknown_ids_are_not_found()
    {
        // int.MaxValue is taken as an id that no row holds, for each operation of both services.
        var responses = new[]
        {
            (await AssetTypes.GetAssetTypeByIdAsync(int.MaxValue)).Message,
            (await AssetTypes.UpdateAssetTypeAsync(AssetType($"X-{_unique}", $"X{_unique}"), int.MaxValue)).Message,
            (await AssetTypes.DeleteAssetTypeAsync(int.MaxValue)).Message,
            (await VehicleGroups.GetVehicleGroupByIdAsync(int.MaxValue)).Message,
            (await VehicleGroups.UpdateVehicleGroupAsync(new VehicleGroupRequest { Name = $"X-{_unique}" }, int.MaxValue)).Message,
            (await VehicleGroups.DeleteVehicleGroupAsync(int.MaxValue)).Message
        };

        Assert.All(responses, message => Assert.EndsWith($"[{int.MaxValue}] not found", message));
    }

    /// <summary>An exported workbook with the rows of other tests or users blanked, so only this test's rows import.</summary>
    private MemoryStream OnlyOurRows(byte[] exported)
    {
        using var workbook = new XLWorkbook(new MemoryStream(exported));
        // Skip(1) keeps the header. Rows with no cell holding the tag are cleared, not deleted, so
        // the layout of the remaining rows stays the same.
        foreach (var row in workbook.Worksheet(1).RowsUsed().Skip(1).Where(x => !x.CellsUsed().Any(c => c.GetString().Contains(_unique))))
        {
            row.Clear();
        }

        var stream = new MemoryStream();
        workbook.SaveAs(stream);
        // Rewound so the reader starts at the first byte.
        stream.Position = 0;
        return stream;
    }

    private static MemoryStream Workbook(params string[][] rows)
    {
        using var workbook = new XLWorkbook();
        var sheet = workbook.AddWorksheet("Sheet1");
        for (var row = 0; row < rows.Length; row++)
        {
            for (var column = 0; column < rows[row].Length; column++)
            {
                // ClosedXML cells are 1-based, hence the +1 on row and column.
                sheet.Cell(row + 1, column + 1).Value = rows[row][column];
            }
        }

        var stream = new MemoryStream();
        workbook.SaveAs(stream);
        stream.Position = 0;
        return stream;
    }
}
