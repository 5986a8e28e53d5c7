// Stand-in for the maker's library Prireto.Integration.GTFS (not served by any registry): a static GTFS feed read from its zip.
using System.Globalization;
using System.IO.Compression;
using CsvHelper;

namespace Prireto.Integration.GTFS.DataAccess.Domain;

/// <summary>The files of a static GTFS zip: each <c>.txt</c> file (CSV with a header row) as a table, by file name
/// without extension (<c>stops</c>, <c>stop_times</c>, ...).</summary>
public class GtfsFeed
{
    public Dictionary<string, GtfsTable> Tables { get; } = [];

    /// <summary>The feed_version of feed_info.txt; null when the feed has none.</summary>
    public string? Version
    {
        get
        {
            if (!Tables.TryGetValue("feed_info", out var feedInfo) || feedInfo.Rows.Count == 0)
            {
                return null;
            }

            return feedInfo.Rows[0].ElementAtOrDefault(Array.IndexOf(feedInfo.Columns, "feed_version"));
        }
    }

    public static GtfsFeed Read(Stream zip)
    {
        var feed = new GtfsFeed();
        using var archive = new ZipArchive(zip, ZipArchiveMode.Read);
        foreach (var entry in archive.Entries.Where(x => x.FullName.EndsWith(".txt", StringComparison.OrdinalIgnoreCase)))
        {
            using var reader = new StreamReader(entry.Open());
            using var parser = new CsvParser(reader, CultureInfo.InvariantCulture);
            var rows = new List<string[]>();
            while (parser.Read())
            {
                rows.Add(parser.Record!);
            }

            if (rows.Count > 0)
            {
                feed.Tables[Path.GetFileNameWithoutExtension(entry.FullName)] = new GtfsTable(rows[0], rows.Skip(1).ToList());
            }
        }

        return feed;
    }
}

/// <summary>The column names of a feed file and its rows (fields in the order of the columns).</summary>
public record GtfsTable(string[] Columns, List<string[]> Rows);
