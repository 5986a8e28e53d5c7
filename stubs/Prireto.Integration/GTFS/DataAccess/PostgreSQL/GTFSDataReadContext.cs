// Stand-in for the maker's library Prireto.Integration.GTFS (not served by any registry): the read context of the gtfs schema.
using Npgsql;

namespace Prireto.Integration.GTFS.DataAccess.PostgreSQL;

/// <summary>An open connection to the database of the GTFS feeds (schema <c>gtfs</c>, Schema/gtfs.sql).</summary>
public sealed class GTFSDataReadContext : IAsyncDisposable
{
    private readonly NpgsqlConnection _connection;

    public GTFSDataReadContext(NpgsqlConnection connection)
    {
        _connection = connection;
    }

    /// <summary>The open connection, for transactions and bulk copies.</summary>
    public NpgsqlConnection Connection => _connection;

    /// <summary>The rows of <paramref name="sql"/>, each mapped by <paramref name="map"/>; the
    /// <paramref name="parameters"/> are $1, $2, ... in order.</summary>
    public async Task<List<T>> ReadAsync<T>(string sql, Func<NpgsqlDataReader, T> map, params object[] parameters)
    {
        await using var command = CreateCommand(sql, parameters);
        await using var reader = await command.ExecuteReaderAsync();
        var rows = new List<T>();
        while (await reader.ReadAsync())
        {
            rows.Add(map(reader));
        }

        return rows;
    }

    /// <summary>Runs <paramref name="sql"/> with the <paramref name="parameters"/> $1, $2, ...; returns the rows it changed.</summary>
    public async Task<int> ExecuteAsync(string sql, params object[] parameters)
    {
        await using var command = CreateCommand(sql, parameters);
        return await command.ExecuteNonQueryAsync();
    }

    public ValueTask DisposeAsync() => _connection.DisposeAsync();

    private NpgsqlCommand CreateCommand(string sql, object[] parameters)
    {
        var command = new NpgsqlCommand(sql, _connection);
        command.Parameters.AddRange(parameters.Select(x => new NpgsqlParameter { Value = x }).ToArray());
        return command;
    }
}

public static class GTFSDataReaderExtensions
{
    /// <summary>The value of a nullable column; null (or default) for SQL NULL.</summary>
    public static T? Get<T>(this NpgsqlDataReader thisItem, int ordinal) =>
        thisItem.IsDBNull(ordinal) ? default : thisItem.GetFieldValue<T>(ordinal);
}
