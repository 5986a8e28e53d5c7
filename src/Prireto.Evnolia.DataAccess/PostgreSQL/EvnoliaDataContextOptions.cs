using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;

namespace Prireto.Evnolia.DataAccess.PostgreSQL;

/// <summary>The connection string of the Evnolia database and the options of its data contexts.</summary>
public static class EvnoliaDataContextOptions
{
    /// <summary>The name of the connection string in the configuration (<c>ConnectionStrings:Evnolia</c>).</summary>
    public const string ConnectionStringName = "Evnolia";

    public static string GetConnectionString(IConfiguration configuration)
    {
        var connectionString = configuration.GetConnectionString(ConnectionStringName);
        if (string.IsNullOrWhiteSpace(connectionString))
        {
            throw new InvalidOperationException(
                $"The connection string 'ConnectionStrings:{ConnectionStringName}' is not configured.");
        }

        return connectionString;
    }

    public static DbContextOptions<TContext> Build<TContext>(string connectionString) where TContext : DbContext
    {
        return new DbContextOptionsBuilder<TContext>()
            .UseNpgsql(connectionString)
            .Options;
    }
}
