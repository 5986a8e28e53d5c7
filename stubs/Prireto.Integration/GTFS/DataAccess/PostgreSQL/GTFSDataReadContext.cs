// Stand-in for the maker's library Prireto.Integration.GTFS (not served by any registry): the read context of the gtfs schema.
using Npgsql;

namespace Prireto.Integration.GTFS.DataAccess.PostgreSQL;

/// <summary>An open connection to the database of the static feed (schema <c>gtfs</c>, Schema/gtfs.sql).</summary>
public sealed class GTFSDataReadContext : IAsyncDisposable
{
    private readonly NpgsqlConnection _connection;

    public GTFSDataReadContext(NpgsqlConnection connection)
    {
        _connection = connection;
    }

    /// <summary>The rows of <paramref name="sql"/>, each mapped by <paramref name="map"/>; the
    /// <paramref name="parameters"/> are $1, $2, ... in order.</summary>
    public async Task<List<T>> ReadAsync<T>(string sql, Func<NpgsqlDataReader, T> map, params object[] parameters)
    {
        await using var command = new NpgsqlCommand(sql, _connection);
        foreach (var parameter in parameters)
        {
            command.Parameters.Add(new NpgsqlParameter { Value = parameter });
        }

        await using var reader = await command.ExecuteReaderAsync();
        var rows = new List<T>();
        while (await reader.ReadAsync())
        {
            rows.Add(map(reader));
        }

        return rows;
    }

    public ValueTask DisposeAsync() => _connection.DisposeAsync();
}

public static class GTFSDataReaderExtensions
{
    /// <summary>The value of a nullable column; null (or default) for SQL NULL.</summary>
    public static T? Get<T>(this NpgsqlDataReader thisItem, int ordinal) =>
        thisItem.IsDBNull(ordinal) ? default : thisItem.GetFieldValue<T>(ordinal);
}
