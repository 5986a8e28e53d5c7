/*
 * Keeps a PostgreSQL LISTEN session open while the hosted service runs, and asks the asset type
 * provider to refresh whenever a notification arrives on the change channel. ExecuteAsync takes
 * the connection behind a data context, attaches its handler, issues LISTEN and then loops on
 * WaitAsync until shutdown, all inside the block that owns the context.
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

namespace Prireto.Evnolia.Services.API.Services
{
    public class VehicleRefreshListener : BackgroundService
    {
        private IAssetTypeProvider _assetTypeProvider;
        private IEvnoliaAssetDataContextFactory _dataContextFactory;
        private readonly ILogger<VehicleRefreshListener> _logger;

        public VehicleRefreshListener(IAssetTypeProvider assetTypeProvider, IEvnoliaAssetDataContextFactory dataContextFactory, ILoggerFactory loggerFactory)
        {
            _assetTypeProvider = assetTypeProvider;
            _dataContextFactory = dataContextFactory;
            _logger = loggerFactory.CreateLogger<VehicleRefreshListener>();
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            await using (var dataContext = _dataContextFactory.Create())
            {
                // The cast works only when the context is backed by Npgsql, and the raw connection
                // is needed for LISTEN and WaitAsync.
                NpgsqlConnection connection = (NpgsqlConnection)dataContext.Database.GetDbConnection();

                if (connection.State != System.Data.ConnectionState.Open)
                {
                    await connection.OpenAsync();
                }

                // The handler is attached before LISTEN is issued, so it is already in place when
                // the first notification arrives.
                connection.Notification += (o, e) =>
                {
                    var payload = e.Payload; // Contains data from the notification
                    _logger.LogInformation("Database change detected: {data}",payload);
                    _assetTypeProvider.RefreshAsync();
                };

                // Create and execute LISTEN command
                await using (var cmd = new NpgsqlCommand("LISTEN database_change_channel;", connection))
                {
                    cmd.ExecuteNonQuery();
                }

                // Wait for notifications
                while (!stoppingToken.IsCancellationRequested)
                {
                    // Each wait returns once a notification has been dispatched to the handler.
                    // When cancellation is requested, WaitAsync throws, which ends the loop and
                    // disposes the context.
                    await connection.WaitAsync(stoppingToken); // Wait for notifications (this blocks until notified)
                }
            }
        }
    }
}
