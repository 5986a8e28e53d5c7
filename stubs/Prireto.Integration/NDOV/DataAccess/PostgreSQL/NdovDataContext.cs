// Stand-in for the maker's library Prireto.Integration.NDOV (not served by any registry): the context of the ndov schema.
using Npgsql;

namespace Prireto.Integration.NDOV.DataAccess.PostgreSQL;

/// <summary>An open connection to the NDOV data (schema <c>ndov</c>, Schema/ndov.sql); the <c>parameters</c> of a
/// statement are $1, $2, ... in order.</summary>
public sealed class NdovDataContext : IAsyncDisposable
{
    public NdovDataContext(NpgsqlConnection connection)
    {
        Connection = connection;
    }

    public NpgsqlConnection Connection { get; }

    public async Task<List<T>> ReadAsync<T>(string sql, Func<NpgsqlDataReader, T> map, params object[] parameters)
    {
        await using var command = Command(sql, parameters);
        await using var reader = await command.ExecuteReaderAsync();
        var rows = new List<T>();
        while (await reader.ReadAsync())
        {
            rows.Add(map(reader));
        }

        return rows;
    }

    public async Task<int> ExecuteAsync(string sql, params object[] parameters)
    {
        await using var command = Command(sql, parameters);
        return await command.ExecuteNonQueryAsync();
    }

    public ValueTask DisposeAsync() => Connection.DisposeAsync();

    private NpgsqlCommand Command(string sql, object[] parameters)
    {
        var command = new NpgsqlCommand(sql, Connection);
        command.Parameters.AddRange(parameters.Select(x => new NpgsqlParameter { Value = x }).ToArray());
        return command;
    }
}
