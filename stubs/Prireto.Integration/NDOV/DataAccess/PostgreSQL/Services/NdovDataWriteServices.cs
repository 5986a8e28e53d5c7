// Stand-in for the maker's library Prireto.Integration.NDOV (not served by any registry): writes the timetable to the ndov schema.
using System.Text.RegularExpressions;
using Prireto.Integration.NDOV.DataAccess.Interfaces;
using Prireto.Integration.NDOV.DataAccess.PostgreSQL.Interfaces;

namespace Prireto.Integration.NDOV.DataAccess.PostgreSQL.Services;

/// <summary>Copies each table's rows into <c>ndov.{table}</c>, its columns the snake_case names of the KV1 fields;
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
            var columns = fields.Select(x => Regex.Replace(x, "(?<=[a-z])(?=[A-Z])", "_").ToLowerInvariant());
            await using var writer = await context.Connection.BeginTextImportAsync($"COPY ndov.{table} ({string.Join(", ", columns)}) FROM STDIN");
            foreach (var row in rows)
            {
                await writer.WriteAsync(string.Join('\t', row.Select(x => x.Replace("\\", "\\\\").Replace("\t", "\\t"))) + "\n");
            }
        }

        await context.ExecuteAsync("INSERT INTO ndov.timetable VALUES ($1, now())", version);
        await transaction.CommitAsync();
        return true;
    }
}
