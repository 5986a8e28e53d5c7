/*
 * Runs as a hosted background service that keeps a PostgreSQL connection subscribed to the
 * display_configuration_change notification channel and clears the display configuration
 * provider's cached configurations whenever a notification arrives. Each outer pass opens a
 * connection from a fresh data context, issues LISTEN, and then waits in ten-second slices until
 * stopping. A failure while the service is not stopping is logged and retried half a second later
 * on a new connection.
 */
using Prireto.Evnolia.DataAccess.Interfaces;
using Prireto.Evnolia.DataAccess.PostgreSQL.Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Npgsql;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Prireto.Evnolia.Services.API.Services.Asset
{
    public class DisplayConfigurationRefreshListener : BackgroundService
    {
        private IDisplayConfigurationProvider _displayConfigurationProvider;
        private IEvnoliaAssetDataContextFactory _dataContextFactory;
        private readonly ILogger<DisplayConfigurationRefreshListener> _logger;

        public DisplayConfigurationRefreshListener(IDisplayConfigurationProvider displayConfigurationProvider, IEvnoliaAssetDataContextFactory dataContextFactory, ILoggerFactory loggerFactory)
        {
            this._displayConfigurationProvider = displayConfigurationProvider;
            this._dataContextFactory = dataContextFactory;

            this._logger = loggerFactory.CreateLogger<DisplayConfigurationRefreshListener>();
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {

                    // A new data context is created on each pass, so a retry after a failure
                    // starts on a fresh connection instead of the broken one.
                    using (var postgres = _dataContextFactory.Create())
                    using (var connection = (NpgsqlConnection)postgres.Database.GetDbConnection())
                    {
                        // The connection is opened explicitly because LISTEN only applies to the
                        // session that issued it, and the waits below must run on that same
                        // session.
                        await connection.OpenAsync(stoppingToken);

                        using (var command = connection.CreateCommand())
                        {
                            command.CommandText = "LISTEN display_configuration_change;";
                            await command.ExecuteNonQueryAsync(stoppingToken);
                        }

                        while (!stoppingToken.IsCancellationRequested)
                        {
                            // WaitAsync returns true when a notification arrives and false after
                            // the ten-second timeout, so the token is checked again at least every
                            // ten seconds.
                            if (await connection.WaitAsync(TimeSpan.FromSeconds(10), stoppingToken))
                            {
                                // Locking on the provider instance keeps the clear from running at
                                // the same time as any other code that locks on that same object.
                                lock (this._displayConfigurationProvider)
                                {
                                    this._displayConfigurationProvider.ClearCachedConfigurations();
                                }
                            }
                        }

                        // Clean up and stop listening if the token is cancelled
                        using (var command = connection.CreateCommand())
                        {
                            command.CommandText = "UNLISTEN display_configuration_change;";
                            command.ExecuteNonQuery();
                        }
                    }
                }
                catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
                {
                    _logger.LogError(ex, "Listening to display_configuration_change failed: [{exceptionMessage}]", ex.Message);
                    // The delay uses the stopping token, so shutting down during the pause ends
                    // the loop instead of reconnecting.
                    await Task.Delay(500, stoppingToken);
                }
            }
        }
    }

}
