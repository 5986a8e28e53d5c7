// Stand-in for the maker's library Prireto.Integration.NDOV (not served by any registry): writes the timetable and the vehicles' messages to the ndov schema.
using System.Text.RegularExpressions;
using Prireto.Integration.NDOV.DataAccess.Interfaces;
using Prireto.Integration.NDOV.DataAccess.PostgreSQL.Interfaces;

namespace Prireto.Integration.NDOV.DataAccess.PostgreSQL.Services;

/// <summary>Copies each table's rows into <c>ndov.{table}</c>, its columns the snake_case names of the KV1 (KV6) fields;
/// PostgreSQL reads each value as its column's type, so a value that does not fit fails the whole import.</summary>
public class NdovDataWriteServices : INdovDataWriteServices
{
    private readonly INdovDataContextFactory _contextFactory;

    public NdovDataWriteServices(INdovDataContextFactory contextFactory)
    {
        _contextFactory = contextFactory;
    }

    public async Task<bool> SaveTimetableAsync(string version, IReadOnlyList<(string Table, string[] Fields, List<string[]> Rows)> tables, bool force)
    {
        await using var context = await _contextFactory.CreateAsync();
        await using var transaction = await context.Connection.BeginTransactionAsync();
        if (!force && (await context.ReadAsync("SELECT version FROM ndov.timetable", r => r.GetString(0))).Contains(version))
        {
            return false;
        }

        await context.ExecuteAsync($"TRUNCATE ndov.timetable, {string.Join(", ", tables.Select(x => $"ndov.{x.Table}"))}");
        foreach (var (table, fields, rows) in tables)
        {
            await CopyAsync(context, $"ndov.{table} ({Columns(fields)})", rows, string.Empty);
        }

        await context.ExecuteAsync("INSERT INTO ndov.timetable VALUES ($1, now())", version);
        await transaction.CommitAsync();
        return true;
    }

    /// <summary>Copies the rows into a temporary table shaped as their columns, then adds those of a message not stored
    /// yet (the unique key of ndov.vehicle_messages).</summary>
    public async Task<int> SaveVehicleMessagesAsync(string[] fields, IReadOnlyList<string[]> rows)
    {
        await using var context = await _contextFactory.CreateAsync();
        await using var transaction = await context.Connection.BeginTransactionAsync();
        await context.ExecuteAsync($"CREATE TEMP TABLE kv6 ON COMMIT DROP AS SELECT {Columns(fields)} FROM ndov.vehicle_messages WITH NO DATA");
        await CopyAsync(context, "kv6", rows, " (NULL '')");
        var added = await context.ExecuteAsync($"INSERT INTO ndov.vehicle_messages ({Columns(fields)}) SELECT * FROM kv6 ON CONFLICT DO NOTHING");
        await transaction.CommitAsync();
        return added;
    }

    private static string Columns(string[] fields) =>
        string.Join(", ", fields.Select(x => Regex.Replace(x, "(?<=[a-z])(?=[A-Z])", "_").ToLowerInvariant()));

    private static async Task CopyAsync(NdovDataContext context, string target, IEnumerable<string[]> rows, string options)
    {
        await using var writer = await context.Connection.BeginTextImportAsync($"COPY {target} FROM STDIN{options}");
        foreach (var row in rows)
        {
            await writer.WriteAsync(string.Join('\t', row.Select(x => x.Replace("\\", "\\\\").Replace("\t", "\\t"))) + "\n");
        }
    }
}
