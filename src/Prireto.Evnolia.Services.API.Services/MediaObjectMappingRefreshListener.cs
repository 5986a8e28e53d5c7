/*
 * Keeps one PostgreSQL connection open for the life of the hosted service and subscribes it to the
 * media_object_mapping_update channel with LISTEN. Each notification on that channel makes the
 * stop property provider run RefreshAsync. Notifications are raised through the connection's
 * Notification event while WaitAsync is running, so the wait loop is what lets refreshes happen.
 */
using Prireto.Evnolia.DataAccess;
using Prireto.Evnolia.DataAccess.PostgreSQL.Interfaces;
using Prireto.Evnolia.Services.API.Interfaces;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Npgsql;

namespace Prireto.Evnolia.Services.API.Services
{
    public class MediaObjectMappingRefreshListener : BackgroundService
    {
        private IEvnoliaPublicDataContextFactory _dataContextFactory;
        private IStopPropertyProvider _stopPropertyProvider;
        private readonly ILogger<MediaObjectMappingRefreshListener> _logger;

        public MediaObjectMappingRefreshListener(IEvnoliaPublicDataContextFactory dataContextFactory, IStopPropertyProvider stopPropertyProvider, ILoggerFactory loggerFactory)
        {
            _dataContextFactory = dataContextFactory;
            _stopPropertyProvider = stopPropertyProvider;
            _logger = loggerFactory.CreateLogger<MediaObjectMappingRefreshListener>();
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // Because of await using, the connection and its LISTEN subscription last only as long
            // as this method and are closed when it ends on cancellation.
            await using var connection = new NpgsqlConnection(_dataContextFactory.ConnectionString);
            await connection.OpenAsync(stoppingToken);
            connection.Notification += async (sender, e) =>
            {
                // Notifications on other channels are ignored. The payload is only logged, and
                // every matching notification refreshes the whole provider.
                if (e.Channel == "media_object_mapping_update")
                {
                    _logger.LogInformation($"Media Proeprty Mapping Id:{e.Payload}");
                    await _stopPropertyProvider.RefreshAsync();
                }
            };
            await using var cmd = new NpgsqlCommand("LISTEN media_object_mapping_update", connection);
            await cmd.ExecuteNonQueryAsync(stoppingToken);
            _logger.LogInformation("Media Proeprty Mapping Refresh ~ Listener");
            while (!stoppingToken.IsCancellationRequested)
            {
                // This call blocks until a notification arrives. Cancelling the token ends the
                // wait with an exception rather than through the loop check.
                await connection.WaitAsync(stoppingToken);
            }
        }
    }
}
