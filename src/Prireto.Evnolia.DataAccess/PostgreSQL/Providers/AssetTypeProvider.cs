using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Prireto.Evnolia.DataAccess.Domain.Asset;
using Prireto.Evnolia.DataAccess.Interfaces;
using Prireto.Evnolia.DataAccess.PostgreSQL.AppCode;
using Prireto.Evnolia.DataAccess.PostgreSQL.Interfaces;

namespace Prireto.Evnolia.DataAccess.PostgreSQL.Providers;

/// <summary>
/// The asset types in memory, to find the asset type of a vehicle number (see <see cref="AssetTypeMatcher"/>);
/// a vehicle that no asset type takes has the operator's default asset type (OperatorInfoSettings:DefaultAssetId).
/// Loaded at first use and again on <see cref="RefreshAsync"/> (the change listeners call it on each change of
/// the asset types); loads run one after the other, so the last one reads the last change.
/// </summary>
public class AssetTypeProvider : IAssetTypeProvider
{
    private readonly IEvnoliaAssetDataContextFactory _dataContextFactory;
    private readonly int _defaultAssetTypeId;
    private readonly ILogger<AssetTypeProvider> _logger;
    private readonly SemaphoreSlim _loadLock = new(1, 1);
    private volatile IReadOnlyList<AssetTypeDto>? _assetTypes;

    public AssetTypeProvider(IEvnoliaAssetDataContextFactory dataContextFactory, IConfiguration configuration,
        ILoggerFactory loggerFactory)
    {
        _dataContextFactory = dataContextFactory;
        _defaultAssetTypeId = configuration.GetValue<int>(AssetTypeMatcher.DefaultAssetTypeIdKey);
        _logger = loggerFactory.CreateLogger<AssetTypeProvider>();
    }

    /// <summary>The type of the vehicle's asset type; empty when it has none.</summary>
    public string GetAssetTypeName(string vehicleNo)
    {
        return Resolve(vehicleNo)?.Type ?? string.Empty;
    }

    public int GetAssetTypeId(string vehicleNo)
    {
        return Resolve(vehicleNo)?.Id ?? _defaultAssetTypeId;
    }

    /// <summary>Loads the asset types again; a failed load is logged and keeps the ones in memory.</summary>
    public async Task RefreshAsync()
    {
        await _loadLock.WaitAsync();
        try
        {
            await using var context = _dataContextFactory.Create(nameof(AssetTypeProvider));
            _assetTypes = await context.AssetTypes.AsNoTracking().OrderBy(x => x.Id).ToListAsync();
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "AssetTypeProvider: loading the asset types failed: [{exceptionMessage}]",
                exception.Message);
        }
        finally
        {
            _loadLock.Release();
        }
    }

    private AssetTypeDto? Resolve(string vehicleNo)
    {
        var assetTypes = GetAssetTypes();
        return AssetTypeMatcher.FindByVehicleNo(assetTypes, vehicleNo) ??
               assetTypes.FirstOrDefault(x => x.Id == _defaultAssetTypeId);
    }

    private IReadOnlyList<AssetTypeDto> GetAssetTypes()
    {
        var assetTypes = _assetTypes;
        if (assetTypes is not null)
        {
            return assetTypes;
        }

        _loadLock.Wait();
        try
        {
            if (_assetTypes is null)
            {
                using var context = _dataContextFactory.Create(nameof(AssetTypeProvider));
                _assetTypes = context.AssetTypes.AsNoTracking().OrderBy(x => x.Id).ToList();
            }

            return _assetTypes;
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "AssetTypeProvider: loading the asset types failed: [{exceptionMessage}]",
                exception.Message);
            return [];
        }
        finally
        {
            _loadLock.Release();
        }
    }
}
