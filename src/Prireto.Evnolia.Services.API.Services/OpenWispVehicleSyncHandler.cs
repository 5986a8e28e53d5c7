using System.Collections.Concurrent;
using Prireto.Integration.MQTT.Domain;
using Prireto.Integration.OpenWisp.Services.Domain;
using Prireto.Integration.OpenWisp.Services.Interfaces;
using Prireto.Evnolia.DataAccess.Domain.Asset;
using Prireto.Evnolia.DataAccess.Interfaces;
using Prireto.Evnolia.Domain.Settings;
using Prireto.Evnolia.Services.API.Interfaces;
using Prireto.Evnolia.Services.API.Services.Utils;
using Microsoft.Extensions.Logging;

namespace Prireto.Evnolia.Services.API.Services;

/// <summary>
/// Handles refreshed OpenWisp devices. When <c>VehicleAssetTypeSyncEnabled</c> is set, aligns the
/// asset type of known vehicles with the asset-type mapping. When <c>VehicleSyncEnabled</c> is
/// set, vehicles reported by OpenWisp that Evnolia doesn't know yet are bootstrapped through
/// the shared <see cref="ISyncVehicleServices"/>.
///
/// The retry throttles in <see cref="_lastAttemptUtc"/> / <see cref="_lastAssetTypeAttemptUtc"/>
/// are local to this process.
/// </summary>
public class OpenWispVehicleSyncHandler : IOpenWispDeviceRefreshedHandler
{
  private readonly ISyncVehicleServices _syncVehicleServices;
  private readonly IVehicleProvider _vehicleProvider;
  private readonly IVehicleDataServices _vehicleDataServices;
  private readonly IAssetTypeProvider _assetTypeProvider;
  private readonly OperatorInfoSettings _operatorInfoSettings;
  private readonly OpenWispServiceSettings _openWispSettings;
  private readonly ILogger<OpenWispVehicleSyncHandler> _logger;

  // Cap how often the same new vehicle is re-attempted.
  private static readonly TimeSpan RetryAfter = TimeSpan.FromMinutes(10);
  /// <summary>
  /// Static, so the throttle is shared by all handler instances in the process. Keyed by vehicle
  /// number.
  /// </summary>
  private static readonly ConcurrentDictionary<string, DateTimeOffset> _lastAttemptUtc = new();
  // Asset-type refresh retry throttle: same strategy as the VehicleSync skip logic
  // above, but only gating on the asset-type refresh feature.
  private static readonly ConcurrentDictionary<string, DateTimeOffset> _lastAssetTypeAttemptUtc = new();

  // Number of vehicle syncs kept in flight while reconciling newly-discovered vehicles.
  private const int SyncVehicleParallelism = 10;

  public OpenWispVehicleSyncHandler(
    ISyncVehicleServices syncVehicleServices,
    IVehicleProvider vehicleProvider,
    IVehicleDataServices vehicleDataServices,
    IAssetTypeProvider assetTypeProvider,
    IOperatorInfoSettingsProvider operatorInfoSettingsProvider,
    IOpenWispServicesSettingsProvider openWispSettingsProvider,
    ILoggerFactory loggerFactory
  )
  {
    _syncVehicleServices = syncVehicleServices;
    _vehicleProvider = vehicleProvider;
    _vehicleDataServices = vehicleDataServices;
    _assetTypeProvider = assetTypeProvider;
    _operatorInfoSettings = operatorInfoSettingsProvider.Get();
    _openWispSettings = openWispSettingsProvider.Get();
    _logger = loggerFactory.CreateLogger<OpenWispVehicleSyncHandler>();
  }

  public async Task HandleAsync(IList<OpenWispDevice> devices, CancellationToken cancellationToken)
  {
    // Runs before, and independently of, the VehicleSyncEnabled check. It also runs when the
    // device list is empty.
    if (_openWispSettings.VehicleAssetTypeSyncEnabled)
    {
      await SyncAssetTypesAsync(cancellationToken);
    }

    if (!_openWispSettings.VehicleSyncEnabled)
    {
      return;
    }

    var knownVehicleNos = OpenWispStatusMapper.BuildKnownVehicleNos(devices);
    if (knownVehicleNos.Count == 0)
    {
      return;
    }

    var existingVehicles = await _vehicleProvider.GetVehiclesAsync();
    var existingVehicleNos = existingVehicles.Select(x => x.Id).ToHashSet();
    var nowUtc = DateTimeOffset.UtcNow;

    var newVehicleNos = knownVehicleNos
      .Where(x => !existingVehicleNos.Contains(x))
      .Where(x => !_lastAttemptUtc.TryGetValue(x, out var lastUtc) || nowUtc - lastUtc > RetryAfter)
      .OrderBy(x => x)
      .ToList();

    if (newVehicleNos.Count == 0)
    {
      return;
    }

    // Stamped before syncing, so a vehicle whose sync fails or is cancelled is still held back for
    // RetryAfter.
    foreach (var vehicleNo in newVehicleNos)
    {
      _lastAttemptUtc[vehicleNo] = nowUtc;
    }

    _logger.LogInformation("OpenWispVehicleSyncHandler -> syncing [{count}] new vehicles from OpenWisp -> [{vehicleNos}]",
      newVehicleNos.Count,
      string.Join(", ", newVehicleNos));

    // Cancellation surfaces as an OperationCanceledException, which is logged without rethrowing.
    var parallelOptions = new ParallelOptions
    {
      MaxDegreeOfParallelism = SyncVehicleParallelism,
      CancellationToken = cancellationToken,
    };

    try
    {
      // The per-item token is not passed on, so cancellation only stops new items from starting.
      // Any other exception from a sync stops the loop and propagates out of HandleAsync.
      await Parallel.ForEachAsync(newVehicleNos, parallelOptions, async (vehicleNo, _) =>
      {
        await _syncVehicleServices.SyncVehicleAsync(new MTMqttHeartbeat
        {
          VehicleId = vehicleNo,
          OperatorId = _operatorInfoSettings.Key
        });
      });
    }
    catch (OperationCanceledException)
    {
      _logger.LogInformation("OpenWispVehicleSyncHandler cancelled while syncing [{count}] vehicles.",
        newVehicleNos.Count);
    }
  }

  /// <summary>
  /// Refreshes the asset-type mapping and saves every vehicle not attempted within
  /// <see cref="RetryAfter"/> whose asset type differs from the mapped one.
  /// </summary>
  private async Task SyncAssetTypesAsync(CancellationToken cancellationToken)
  {
    // Refresh the asset-type mapping first so the desired type per vehicle is current.
    await _assetTypeProvider.RefreshAsync();

    // Attempts are throttled by _lastAssetTypeAttemptUtc (same 10-min cap as the VehicleSync handler).
    var nowUtc = DateTimeOffset.UtcNow;
    var existingVehicles = await _vehicleProvider.GetVehiclesAsync();
    // Vehicles whose asset type differs from the mapped one.
    var toRefresh = existingVehicles
      .Where(x => !_lastAssetTypeAttemptUtc.TryGetValue(x.Id, out var lastUtc) || nowUtc - lastUtc > RetryAfter)
      .Where(x =>
      {
        var desiredTypeId = _assetTypeProvider.GetAssetTypeId(x.Id);
        return x.AssetTypeId != desiredTypeId;
      })
      .OrderBy(x => x.Id)
      .ToList();

    if (toRefresh.Count == 0)
    {
      return;
    }

    _logger.LogInformation("OpenWispVehicleSyncHandler -> syncing asset type of [{count}] vehicles -> [{vehicleNos}]",
      toRefresh.Count,
      string.Join(", ", toRefresh.Select(x => x.Id)));

    foreach (var vehicle in toRefresh)
    {
      // Cancellation is checked only between vehicles, so a save already started runs to
      // completion.
      if (cancellationToken.IsCancellationRequested)
      {
        _logger.LogInformation("OpenWispVehicleSyncHandler cancelled while syncing asset types.");
        return;
      }

      // Stamped before saving, so a failed save is retried only after RetryAfter.
      _lastAssetTypeAttemptUtc[vehicle.Id] = nowUtc;

      var assetTypeId = _assetTypeProvider.GetAssetTypeId(vehicle.Id);

      // The new type is set on a clone, so vehicle.AssetTypeId still holds the old value for the
      // warning below.
      var updateBody = vehicle.Clone();
      updateBody.AssetTypeId = assetTypeId;

      var saveResponse = await _vehicleDataServices.SaveVehicleAsync(updateBody, false);

      // A failed save is only logged, and the loop goes on to the next vehicle.
      if (!saveResponse.IsSuccess)
      {
        _logger.LogWarning("OpenWispVehicleSyncHandler -> asset type sync failed for [{vehicleId}] [{from}] -> [{to}]: {reason}",
          vehicle.Id,
          vehicle.AssetTypeId,
          assetTypeId,
          saveResponse.Message);
      }
    }
  }
}
