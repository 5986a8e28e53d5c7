/*
 * Runs the schema script as the host starts. It reads the connection string and calls
 * EvnoliaSchema.ApplyAsync, retrying transient Npgsql failures up to MaxAttempts times with a
 * fixed delay between attempts.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Npgsql;

namespace Prireto.Evnolia.DataAccess.PostgreSQL;

/// <summary>
/// Applies the schema of the Evnolia database when the host starts, before the services that use it
/// (register it first). Waits for the database while it is still starting up.
/// </summary>
public class EvnoliaSchemaInitializer : IHostedService
{
    private const int MaxAttempts = 10;
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(3);

    private readonly IConfiguration _configuration;
    private readonly ILogger<EvnoliaSchemaInitializer> _logger;

    public EvnoliaSchemaInitializer(IConfiguration configuration, ILogger<EvnoliaSchemaInitializer> logger)
    {
        _configuration = configuration;
        _logger = logger;
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        // A missing or blank connection string throws here, before any attempt, and that exception
        // ends StartAsync and with it the host start.
        var connectionString = EvnoliaDataContextOptions.GetConnectionString(_configuration);

        for (var attempt = 1; ; attempt++)
        {
            // Only transient Npgsql errors on attempts 1 to 9 are retried; the tenth failure and
            // any non-transient error leave the loop with their exception. Example: 10 attempts
            // with 3 s between them give the database about 27 s of waiting, plus the time of the
            // attempts themselves.
            try
            {
                await EvnoliaSchema.ApplyAsync(connectionString, cancellationToken);
                _logger.LogInformation("Evnolia database schema applied");
                return;
            }
            catch (NpgsqlException exception) when (exception.IsTransient && attempt < MaxAttempts)
            {
                _logger.LogWarning("Database not reachable to apply the schema (attempt {attempt} of {maxAttempts}): {message}",
                    attempt, MaxAttempts, exception.Message);
                await Task.Delay(RetryDelay, cancellationToken);
            }
        }
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }
}
