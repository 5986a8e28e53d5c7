using ClosedXML.Excel;
using Prireto.Common.Core.Enums;
using Microsoft.EntityFrameworkCore;
using Prireto.Evnolia.DataAccess.Domain.Campaign;
using Prireto.Evnolia.DataAccess.Domain.Public;
using Prireto.Evnolia.DataAccess.Interfaces;
using Prireto.Evnolia.DataAccess.PostgreSQL.Interfaces;
using Prireto.Evnolia.Domain.Portal;
using Prireto.Evnolia.Domain.Public;
using Prireto.Evnolia.Services.API.Domain.Campaign;
using Prireto.Evnolia.Services.API.Interfaces;

namespace Prireto.Evnolia.Tests;

/// <summary>Media, stop properties, lexicon rules, campaigns and proofs of play, on rows each test writes and removes.</summary>
[Collection(HostCollection.Name)]
public class PublicServicesTests(HostFixture host)
{
    /// <summary>
    /// The Guid in "N" form is 32 hex digits with no hyphens, so every row a test writes has a key
    /// no other test or earlier run uses, e.g. "stop-" followed by 32 hex digits.
    /// </summary>
    private static string NewId(string prefix) => $"{prefix}-{Guid.NewGuid():N}";

    private async Task<MediaDto> AddMediaAsync(string name)
    {
        var response = await host.Get<IMediaServices>().AddAsync(new MediaDto { Name = name, Type = "Icon", Value = $"{name}.png" });
        Assert.True(response.IsSuccess, response.Message);
        return response.Value;
    }

    private async Task<MediaPropertyDto> AddPropertyAsync(string name, long? iconMediaId = null)
    {
        var response = await host.Get<IMediaPropertyServices>().AddAsync(new MediaPropertyDto
        {
            Category = "Facilities", Name = name, IconMediaId = iconMediaId, IsActive = true
        });
        Assert.True(response.IsSuccess, response.Message);
        return response.Value;
    }

    /// <summary>
    /// Properties go before the media their IconMediaId can point at. Deleting ids that are already
    /// gone affects zero rows, so tests may call this after their own DeleteAsync.
    /// </summary>
    private async Task RemoveAsync(IEnumerable<long> mediaPropertyIds, IEnumerable<long> mediaIds)
    {
        await using var context = host.Get<IEvnoliaPublicDataContextFactory>().Create();
        // The ids are copied into lists so EF Core can send them as one parameter list in the IN
        // of each delete.
        var propertyIds = mediaPropertyIds.ToList();
        var ids = mediaIds.ToList();
        await context.MediaProperties.Where(x => propertyIds.Contains(x.Id)).ExecuteDeleteAsync();
        await context.Media.Where(x => ids.Contains(x.Id)).ExecuteDeleteAsync();
    }

    /// <summary>The stop's properties once <paramref name="expected"/> holds for them (a reload the listener started may
    /// hold the provider's load lock for a moment), within 15 seconds; with <paramref name="refresh"/> the provider is
    /// asked to reload at each try.</summary>
    private static async Task<IReadOnlyList<Prireto.Common.DataAccess.Domain.ObjectProperty>> WaitForStopAsync(
        IStopPropertyProvider provider, string stopId, Func<IReadOnlyList<Prireto.Common.DataAccess.Domain.ObjectProperty>, bool> expected,
        bool refresh)
    {
        // On timeout the last read is returned rather than thrown, so the caller's assertion shows
        // what the provider actually served.
        var deadline = DateTime.UtcNow.AddSeconds(15);
        while (true)
        {
            if (refresh)
            {
                await provider.RefreshAsync();
            }

            var properties = await provider.GetByStopIdAsync(stopId);
            // The deadline is checked only after a read, so at least one read always happens. At
            // 100 ms apart that is about 150 reads in 15 seconds.
            if (expected(properties) || DateTime.UtcNow > deadline)
            {
                return properties;
            }

            await Task.Delay(100);
        }
    }

    [Fact]
    public async Task Media_are_added_read_updated_and_deleted_with_their_urls()
    {
        var media = host.Get<IMediaServices>();
        var name = NewId("icon");

        var added = await AddMediaAsync(name);
        // Value comes back as the media base URL plus the stored file name. The thumbnail takes a
        // "thumbnail_" prefix and a .jpg extension, e.g. "icon-x.png" becomes
        // ".../media/thumbnail_icon-x.jpg".
        Assert.Equal($"http://127.0.0.1:5080/media/{name}.png", added.Value);
        Assert.Equal($"http://127.0.0.1:5080/media/thumbnail_{name}.jpg", added.Thumbnail);

        var updated = await media.UpdateAsync(added.Id, new MediaDto { Name = name + "-b", Type = "Icon", Value = $"{name}.png" });
        Assert.True(updated.IsSuccess, updated.Message);
        Assert.Equal(name + "-b", (await media.GetByIdAsync(added.Id)).Value.Name);
        Assert.Contains((await media.GetAllAsync()).Value, x => x.Id == added.Id);

        Assert.True((await media.DeleteAsync(added.Id)).IsSuccess);
        // A deleted id gives a failed response, not an exception.
        Assert.False((await media.GetByIdAsync(added.Id)).IsSuccess);
    }

    [Fact]
    public async Task Media_of_an_unknown_id_is_an_error()
    {
        var response = await host.Get<IMediaServices>().GetByIdAsync(-1);

        Assert.False(response.IsSuccess);
        Assert.Equal("Media -1 not found", response.Message);
    }

    [Fact]
    public async Task Media_properties_carry_their_icon_and_lose_their_mappings_on_request()
    {
        var properties = host.Get<IMediaPropertyServices>();
        var icon = await AddMediaAsync(NewId("icon"));
        var property = await AddPropertyAsync(NewId("shelter"), icon.Id);
        var stopId = NewId("stop");
        try
        {
            // IconUrl is the icon's full URL, the same text as the media's resolved Value, not the
            // raw file name.
            Assert.Equal(icon.Value, property.IconUrl);
            // This gives the property a mapping, so isRemoveMapping has something to clear.
            await host.Get<IMediaObjectMappingServices>().UpdateAsync(stopId,
                [new MediaObjectMappingDto { EntityType = "Stop", EntityId = stopId, MediaPropertyId = property.Id }]);

            var model = (await properties.GetByIdAsync(property.Id)).Value;
            model.IsActive = false;
            // isRemoveMapping clears the property's mappings but keeps the property; it stays
            // listed below.
            var updated = await properties.UpdateWithMappingAsync(property.Id, model, isRemoveMapping: true);

            Assert.True(updated.IsSuccess, updated.Message);
            Assert.False(updated.Value.IsActive);
            Assert.Equal(icon.Value, updated.Value.IconUrl);
            Assert.Empty((await host.Get<IMediaObjectMappingServices>().GetByEntityId(stopId, "Stop")).Value);
            Assert.Contains((await properties.GetAllAsync()).Value, x => x.Id == property.Id);
            Assert.True((await properties.DeleteAsync(property.Id)).IsSuccess);
        }
        finally
        {
            await RemoveAsync([property.Id], [icon.Id]);
        }
    }

    [Fact]
    public async Task Media_property_with_an_unknown_icon_is_an_error()
    {
        // An unknown icon id gives the same message as reading that media directly.
        var response = await host.Get<IMediaPropertyServices>().AddAsync(new MediaPropertyDto
        {
            Category = "Facilities", Name = NewId("shelter"), IconMediaId = -1, IsActive = true
        });

        Assert.False(response.IsSuccess);
        Assert.Equal("Media -1 not found", response.Message);
    }

    [Fact]
    public async Task Stop_properties_are_mapped_in_order_and_served_by_the_stop_property_provider()
    {
        var mappings = host.Get<IMediaObjectMappingServices>();
        var first = await AddPropertyAsync(NewId("shelter"));
        var second = await AddPropertyAsync(NewId("bench"));
        var stopId = NewId("stop");
        var otherStopId = NewId("stop");
        try
        {
            // The rows are given against their Sequence order. Reading them back in order 0, 1
            // shows the service sorts by Sequence, not by insert order.
            var replaced = await mappings.UpdateAsync(stopId,
            [
                new MediaObjectMappingDto { EntityType = "Stop", EntityId = stopId, MediaPropertyId = second.Id, Sequence = 1 },
                new MediaObjectMappingDto { EntityType = "Stop", EntityId = stopId, MediaPropertyId = first.Id, Sequence = 0, IsVisible = false }
            ]);
            // This is a bulk row for a second stop; PropertyIds are ids as text, as read from a
            // sheet.
            var bulk = await mappings.ProcessAndUpdateStopsWithTransaction(
                [new BulkUploadStopExcelData { RowNumber = 2, StopId = otherStopId, PropertyIds = [second.Id.ToString()] }]);

            Assert.True(replaced.IsSuccess, replaced.Message);
            Assert.True(bulk.IsSuccess, bulk.Message);
            var stored = (await mappings.GetByEntityId(stopId, "Stop")).Value;
            Assert.Equal([first.Name, second.Name], stored.Select(x => x.MediaPropertyName));
            // IsVisible is nullable, and a mapping that leaves it unset is read as visible.
            Assert.Equal([false, true], stored.Select(x => x.IsVisible ?? true));

            var provider = host.Get<IStopPropertyProvider>();
            // The provider serves from a cache, so each try asks it to reload.
            var served = await WaitForStopAsync(provider, stopId, x => x.Count == 2, refresh: true);
            Assert.Equal([first.Name, second.Name], served.Select(x => x.PropertyName));
            // No wait is needed here, because the reload above already ran after both writes.
            Assert.Equal([second.Name], (await provider.GetByStopIdAsync(otherStopId)).Select(x => x.PropertyName));
        }
        finally
        {
            await RemoveAsync([first.Id, second.Id], []);
        }
    }

    [Fact]
    public async Task Deleting_an_unknown_mapping_is_an_error()
    {
        var response = await host.Get<IMediaObjectMappingServices>().DeleteAsync(-1);

        Assert.False(response.IsSuccess);
        Assert.Equal("Media object mapping -1 not found", response.Message);
    }

    [Fact]
    public async Task Stop_property_provider_reloads_when_a_mapping_row_changes()
    {
        var property = await AddPropertyAsync(NewId("shelter"));
        var stopId = NewId("stop");
        try
        {
            await host.Get<IMediaObjectMappingServices>().UpdateAsync(stopId,
                [new MediaObjectMappingDto { EntityType = "Stop", EntityId = stopId, MediaPropertyId = property.Id, IsVisible = true }]);
            var provider = host.Get<IStopPropertyProvider>();
            Assert.True((await WaitForStopAsync(provider, stopId, x => x.Count == 1, refresh: true)).Single().IsVisible);
            // Let the reloads the insert notified settle: from here on only a new notification reloads the cache.
            await Task.Delay(500);

            // The row is changed straight in the database, not through the services, so only the
            // change notification can bring it into the cache.
            await using (var context = host.Get<IEvnoliaPublicDataContextFactory>().Create())
            {
                await context.MediaObjectMappings.Where(x => x.EntityId == stopId)
                    .ExecuteUpdateAsync(x => x.SetProperty(m => m.IsVisible, false));
            }

            // There is no refresh here: the cache must catch up from the notification alone.
            var served = await WaitForStopAsync(provider, stopId, x => x.Single().IsVisible == false, refresh: false);
            Assert.False(served.Single().IsVisible);
        }
        finally
        {
            await RemoveAsync([property.Id], []);
        }
    }

    /// <summary>
    /// Each array is one row, starting at cell (1,1), so the first array is the header. The stream
    /// is rewound so the importer reads from the start.
    /// </summary>
    private static MemoryStream Sheet(params string[][] rows)
    {
        using var workbook = new XLWorkbook();
        var sheet = workbook.AddWorksheet("Lexicon");
        for (var row = 0; row < rows.Length; row++)
        {
            for (var column = 0; column < rows[row].Length; column++)
            {
                sheet.Cell(row + 1, column + 1).Value = rows[row][column];
            }
        }

        var stream = new MemoryStream();
        workbook.SaveAs(stream);
        stream.Position = 0;
        return stream;
    }

    private async Task RemoveLexiconAsync(string oldChars)
    {
        await using var context = host.Get<IEvnoliaPublicDataContextFactory>().Create();
        await context.LexiconMaps.Where(x => x.OldChars == oldChars).ExecuteDeleteAsync();
        await using var portal = host.Get<IEvnoliaPortalDataContextFactory>().Create();
        // The interpolated string goes through ExecuteSqlAsync as a FormattableString, so oldChars
        // is sent as a parameter. strpos > 0 matches log entries whose properties contain it
        // anywhere.
        await portal.Database.ExecuteSqlAsync(
            $"DELETE FROM portal.activity_log WHERE subject_type = 'LEXICON_BULK_UPLOAD' AND strpos(properties::text, {oldChars}) > 0");
    }

    [Fact]
    public async Task Lexicon_rules_of_a_type_are_imported_read_updated_exported_and_served_by_the_provider()
    {
        var lexicon = CreateLexiconMapServices();
        var oldChars = NewId("St.");
        try
        {
            // With the type given as an argument, the sheet needs only the Original and Replaced
            // columns.
            var imported = await lexicon.ImportAsync(LexiconMapType.Route, Sheet(["Original", "Replaced"], [oldChars, "Street"]));

            Assert.True(imported.IsSuccess, imported.Message);
            var rule = Assert.Single(await lexicon.LoadAllByTypeAsync(LexiconMapType.Route), x => x.OldChars == oldChars);
            // Imported rules are active when the sheet has no Is Active column.
            Assert.Equal(("Street", true), (rule.NewChars, rule.IsActive));
            var provider = host.Get<ILexiconMapProvider>();
            // The provider keeps its own copy of the rules and sees new ones only after a refresh.
            await provider.RefreshAsync();
            Assert.Contains(provider.Rules, x => x.Type == "Route" && x.OldChars == oldChars && x.NewChars == "Street");

            var updated = await lexicon.UpdateAsync(rule.Id, new LexiconMapUpdate { NewChars = "Straat", IsActive = false });
            Assert.True(updated.IsSuccess, updated.Message);
            Assert.Equal(("Straat", false), ((await lexicon.GetByIdAsync(rule.Id)).NewChars, updated.Value.IsActive));
            await provider.RefreshAsync();
            // An inactive rule is no longer served, yet the export below still lists it with its
            // new text.
            Assert.DoesNotContain(provider.Rules, x => x.OldChars == oldChars);
            using var export = new XLWorkbook((await lexicon.ExportAsync(LexiconMapType.Route)).Value);
            Assert.Contains(export.Worksheet(1).RowsUsed(), x => x.Cell(1).GetString() == oldChars && x.Cell(2).GetString() == "Straat");
        }
        finally
        {
            await RemoveLexiconAsync(oldChars);
        }
    }

    [Fact]
    public async Task Lexicon_upload_is_logged_and_its_last_result_downloaded()
    {
        var lexicon = CreateLexiconMapServices();
        var oldChars = NewId("Ave.");
        try
        {
            // Without a type argument, Type and Is Active are read from the sheet. "stop" is
            // stored as "Stop", and "yes" comes back as TRUE in the result.
            var imported = await lexicon.ImportAsync(Sheet(["Original", "Replaced", "Type", "Is Active"], [oldChars, "Avenue", "stop", "yes"]));

            Assert.True(imported.IsSuccess, imported.Message);
            Assert.Equal("Stop", Assert.Single(await lexicon.LoadAllAsync(), x => x.OldChars == oldChars).Type);
            using var lastResult = new XLWorkbook((await lexicon.DownloadLastResultAsync()).Value);
            Assert.Contains(lastResult.Worksheet(1).RowsUsed(), x => x.Cell(1).GetString() == oldChars && x.Cell(4).GetString() == "TRUE");

            // A row that cannot be read is reported under its number among the rows and kept in the downloadable result
            var rejected = await lexicon.ImportAsync(Sheet(["Original", "Replaced", "Type", "Is Active"],
                [oldChars, "Avenue", "stop", "yes"], [oldChars + "-2", "Road", "stop", "maybe"]));
            // One bad row makes the import a warning, not a failure. Re-importing the existing
            // rule in the first row raises no message.
            Assert.Equal(ResponseLevel.Warning, rejected.ResponseLevel);
            Assert.Contains("(found: 'maybe')", Assert.Single(Assert.Single(rejected.Value).Messages));
            // The rejected row is the third sheet row and the second row under the header,
            // reported as 2.
            Assert.Equal(2, rejected.Value[0].RowNumber);
            using var rejectedResult = new XLWorkbook((await lexicon.DownloadLastResultAsync()).Value);
            var row = Assert.Single(rejectedResult.Worksheet(1).RowsUsed(), x => x.Cell(1).GetString() == oldChars + "-2");
            // The result keeps the raw cell text and puts the row's message in column 5.
            Assert.Equal("maybe", row.Cell(4).GetString());
            Assert.Contains("(found: 'maybe')", row.Cell(5).GetString());
        }
        finally
        {
            await RemoveLexiconAsync(oldChars);
        }
    }

    [Fact]
    public async Task Updating_an_unknown_lexicon_rule_is_an_error()
    {
        var response = await CreateLexiconMapServices().UpdateAsync(-1, new LexiconMapUpdate { NewChars = "Street" });

        Assert.False(response.IsSuccess);
        Assert.Equal("Lexicon rule -1 not found", response.Message);
    }

    private ILexiconMapServices CreateLexiconMapServices() => host.Get<ILexiconMapServices>();

    [Fact]
    public async Task Campaign_types_are_translated_and_campaigns_loaded()
    {
        var campaigns = host.Get<ICampaignServices>();
        var campaign = new CampaignDto { Id = NewId("campaign"), Name = "Summer fares", Type = "commercial" };
        await using var context = host.Get<IEvnoliaPortalDataContextFactory>().Create();
        context.Campaigns.Add(campaign);
        await context.SaveChangesAsync();
        try
        {
            var types = campaigns.GetCampaignTypes("en-US");

            Assert.Equal("Commercial", types["commercial"]);
            Assert.Equal("Operator", types["via"]);
            Assert.Equal("Summer fares", Assert.Single(await campaigns.LoadCampaignsByIdsAsync([campaign.Id])).Name);
            Assert.Contains(await campaigns.LoadAllAsync(), x => x.Id == campaign.Id);
        }
        finally
        {
            await context.Campaigns.Where(x => x.Id == campaign.Id).ExecuteDeleteAsync();
        }
    }

    [Fact]
    public async Task Unknown_campaign_ids_give_no_campaigns()
    {
        // Unknown ids give an empty list, not an error.
        Assert.Empty(await host.Get<ICampaignServices>().LoadCampaignsByIdsAsync([NewId("campaign")]));
    }

    [Fact]
    public async Task Proofs_of_play_are_stored_queried_counted_by_week_and_exported()
    {
        var service = host.Get<ICampaignProofOfPlayService>();
        var campaignId = NewId("campaign");
        var now = DateTime.UtcNow;
        CampaignProofOfPlay Play(DateTime start, string vehicleId = "4101") => new()
        {
            Id = NewId("play"), VehicleId = vehicleId, CampaignId = campaignId, CampaignName = "Summer fares",
            CampaignType = "commercial", WindowPlayed = "Front", ContentSource = "slide-1", RouteLine = "100",
            StartTime = start, StopTime = start.AddSeconds(30)
        };
        try
        {
            // Vehicle 4101 gets one play now and one a week ago; 4102 gets one play now. Each play
            // lasts 30 s.
            var created = await service.CreateAsync([Play(now), Play(now.AddDays(-7)), Play(now, "4102")]);
            Assert.True(created.IsSuccess, created.Message);
            Assert.Equal(3, created.Value.SuccessIds.Count);

            // EndDate is midnight today, yet the plays at now are counted, so the end date covers
            // its whole day.
            var filters = new ProofOfPlayDashboardFilterParams { Campaign = campaignId, StartDate = now.AddDays(-8), EndDate = now.Date };
            var plays = (await service.GetProofOfPlayDataAsync(filters)).Value;
            Assert.Equal(3, plays.TotalCount);
            Assert.All(plays.Items, x => Assert.Equal(30, x.TotalSeconds));
            var group = Assert.Single((await service.GetProofOfPlayGroupedDataAsync(filters)).Value.Items, x => x.VehicleId == "4101");
            // 4101 has 2 plays × 30 s = 60 s. The route line appears once although both plays
            // carry it.
            Assert.Equal((2L, 60.0, "100"), (group.TotalPlayed, group.TotalSeconds, group.RouteLines));

            var week = Assert.Single((await service.GetWeeklyPlayCountsAsync()).Value, x => x.CampaignId == campaignId);
            // The two plays at now fall in the current week and the one from seven days back in
            // the last.
            Assert.Equal((2, 1), (week.CurrentWeek, week.LastWeek));

            var export = await service.ExportAsync(filters);
            Assert.True(export.IsSuccess, export.Message);
            using var workbook = new XLWorkbook(export.Value);
            // One header row plus the 3 plays gives 4 rows.
            Assert.Equal(4, workbook.Worksheet(1).LastRowUsed()!.RowNumber());
            Assert.Equal(("Start", "Stop"), (workbook.Worksheet(1).Cell(1, 7).GetString(), workbook.Worksheet(1).Cell(1, 8).GetString()));
            // Start times are written as date cells, not text.
            Assert.Equal(XLDataType.DateTime, workbook.Worksheet(1).Cell(2, 7).DataType);

            // The second page of one group: the grouped export's totals count the plays of every group
            filters.PageSize = 1;
            filters.PageNumber = 2;
            using var grouped = new XLWorkbook((await service.ExportGroupedAsync(filters)).Value);
            var sheet = grouped.Worksheet(1);
            Assert.Equal((12, "4102"), (sheet.LastRowUsed()!.RowNumber(), sheet.Cell(12, 1).GetString()));
            // Row 7 holds the 3 plays, row 9 the 90 s as hours (90 / 3600 = 0.025), both over all
            // groups though only 4102's row is on this page.
            Assert.Equal((3, 2, 90 / 3600.0), (sheet.Cell(7, 2).GetValue<int>(), sheet.Cell(8, 2).GetValue<int>(), sheet.Cell(9, 2).GetValue<double>()));
        }
        finally
        {
            await using var context = host.Get<IEvnoliaDataContextFactory>().Create();
            await context.ProofOfPlays.Where(x => x.CampaignId == campaignId).ExecuteDeleteAsync();
        }
    }

    [Fact]
    public async Task Proof_of_play_without_campaign_is_returned_as_error_id()
    {
        // A play with no CampaignId is listed in ErrorIds while the call as a whole still
        // succeeds.
        var created = await host.Get<ICampaignProofOfPlayService>().CreateAsync(
            [new CampaignProofOfPlay { Id = NewId("play"), VehicleId = "4101", StartTime = DateTime.UtcNow }]);

        Assert.True(created.IsSuccess, created.Message);
        Assert.Empty(created.Value.SuccessIds);
        Assert.Single(created.Value.ErrorIds);
    }
}
