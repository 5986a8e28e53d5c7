/*
 * Keeps the asset type provider in step with the database by listening on a PostgreSQL
 * notification channel for as long as the host runs. ExecuteAsync creates a data context, opens
 * its underlying Npgsql connection and issues LISTEN on the asset_types_updated channel. It then
 * hooks the connection's Notification event to call the provider's RefreshAsync and loops on
 * WaitAsync so that notifications are delivered until the stopping token is cancelled.
 */
using Prireto.Evnolia.DataAccess.Interfaces;
using Prireto.Evnolia.DataAccess.PostgreSQL.AppCode;
using Prireto.Evnolia.DataAccess.PostgreSQL.Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Npgsql;

namespace Prireto.Evnolia.Services.API.Services.Asset;

public class AssetTypeRefreshListener : BackgroundService
{
    private IAssetTypeProvider _assetTypeProvider;
    private IEvnoliaAssetDataContextFactory _dataContextFactory;
    private readonly ILogger<AssetTypeRefreshListener> _logger;

    public AssetTypeRefreshListener(IAssetTypeProvider assetTypeProvider,
        IEvnoliaAssetDataContextFactory dataContextFactory, ILoggerFactory loggerFactory)
    {
        _assetTypeProvider = assetTypeProvider;
        _dataContextFactory = dataContextFactory;
        _logger = loggerFactory.CreateLogger<AssetTypeRefreshListener>();
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The context owns the listening connection, and disposing it when ExecuteAsync ends also
        // ends the subscription.
        await using var context = _dataContextFactory.Create();

        // The cast requires the context to run on the Npgsql provider, since LISTEN and WaitAsync
        // are Npgsql-specific.
        var npgsqlConnection =
            (NpgsqlConnection)context.Database.GetDbConnection();

        await npgsqlConnection.OpenAsync(stoppingToken);

        await using var cmd = new NpgsqlCommand("LISTEN asset_types_updated;", npgsqlConnection);
        await cmd.ExecuteNonQueryAsync(stoppingToken);

        // The handler ignores the channel and the payload, so any notification on this connection
        // triggers a full refresh.
        npgsqlConnection.Notification += (_, _) =>
        {
            _assetTypeProvider.RefreshAsync();
        };

        while (!stoppingToken.IsCancellationRequested)
        {
            // Npgsql raises Notification only while the connection is waiting or running a
            // command, so this loop is what delivers each notification to the handler.
            await npgsqlConnection.WaitAsync(stoppingToken);
        }
    }
}
