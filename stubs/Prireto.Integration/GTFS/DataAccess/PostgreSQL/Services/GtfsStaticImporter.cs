// Stand-in for the maker's library Prireto.Integration.GTFS (not served by any registry): stores a static feed in the gtfs schema.
using Prireto.Integration.GTFS.DataAccess.Domain;
using Prireto.Integration.GTFS.DataAccess.Interfaces;
using Prireto.Integration.GTFS.DataAccess.PostgreSQL.Interfaces;

namespace Prireto.Integration.GTFS.DataAccess.PostgreSQL.Services;

/// <summary>
/// Replaces the static feed in one transaction: the tables of the feed files are emptied, then each file is copied into
/// its table (the columns the table has; the others are left out). An empty field is NULL (an empty text in text columns).
/// Tables whose file the feed lacks stay empty; the NDOV links and the realtime feeds are kept.
/// </summary>
public class GtfsStaticImporter : IGtfsStaticImporter
{
    private static readonly string[] FeedTables = ["agency", "routes", "stops", "trips", "stop_times", "shapes", "calendar", "calendar_dates", "transfers"];

    private readonly IGTFSDataReadContextFactory _contextFactory;

    public GtfsStaticImporter(IGTFSDataReadContextFactory contextFactory)
    {
        _contextFactory = contextFactory;
    }

    public async Task ImportAsync(GtfsFeed feed)
    {
        await using var context = await _contextFactory.CreateAsync();
        var columns = await context.ReadAsync(
            "SELECT table_name, column_name, data_type = 'text' FROM information_schema.columns WHERE table_schema = 'gtfs'",
            r => (Table: r.GetString(0), Column: r.GetString(1), IsText: r.GetBoolean(2)));
        await using var transaction = await context.Connection.BeginTransactionAsync();
        await context.ExecuteAsync($"TRUNCATE {string.Join(", ", FeedTables.Select(x => $"gtfs.{x}"))}");
        foreach (var table in FeedTables.Where(feed.Tables.ContainsKey))
        {
            var file = feed.Tables[table];
            var copied = file.Columns.Select((name, index) => (Index: index, Column: columns.FirstOrDefault(x => x.Table == table && x.Column == name)))
                .Where(x => x.Column.Column is not null).ToList();
            await using var writer = await context.Connection.BeginTextImportAsync(
                $"COPY gtfs.{table} ({string.Join(", ", copied.Select(x => x.Column.Column))}) FROM STDIN (FORMAT csv)");
            foreach (var row in file.Rows)
            {
                var fields = copied.Select(x => (Value: row.ElementAtOrDefault(x.Index) ?? string.Empty, x.Column.IsText));
                await writer.WriteLineAsync(string.Join(",", fields.Select(x =>
                    x.Value.Length == 0 && !x.IsText ? string.Empty : $"\"{x.Value.Replace("\"", "\"\"")}\"")));
            }
        }

        await transaction.CommitAsync();
    }
}
