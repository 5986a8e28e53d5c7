/*
 * Runs as a hosted background task that waits 30 seconds after start and then creates an asset
 * data context from the factory. It logs an error and stops if the factory returns null, and the
 * context is disposed asynchronously when ExecuteAsync returns.
 */
using Prireto.Evnolia.DataAccess.Interfaces;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Hosting;
using Prireto.Evnolia.DataAccess.PostgreSQL.Interfaces;

namespace Prireto.Evnolia.Services.API.Services.Asset;

public class SystemConfigurationRefreshListener : BackgroundService
{
    private ISystemConfigurationProvider _systemConfigurationProvider;
    private IEvnoliaAssetDataContextFactory _dataContextFactory;
    private readonly ILogger<SystemConfigurationRefreshListener> _logger;

    public SystemConfigurationRefreshListener(ISystemConfigurationProvider systemConfigurationProvider, IEvnoliaAssetDataContextFactory dataContextFactory, ILoggerFactory loggerFactory)
    {
        _systemConfigurationProvider = systemConfigurationProvider;
        _dataContextFactory = dataContextFactory;
        _logger = loggerFactory.CreateLogger<SystemConfigurationRefreshListener>();
    }
    
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The delay observes the stopping token, so a host shutdown during the 30 seconds ends the
        // wait through cancellation.
        await Task.Delay(30000, stoppingToken);
        // Declared with await using, so the context is disposed asynchronously when the method
        // exits.
        await using var dataContext = _dataContextFactory.Create();
        if (dataContext == null)
        {
            _logger.LogError("Failed to create assets data context. (Refresh SystemConfiguration)");
            return;
        }
    }
}
