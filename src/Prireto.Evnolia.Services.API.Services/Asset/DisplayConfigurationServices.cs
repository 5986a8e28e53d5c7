/*
 * Keeps stored display configurations for vehicles in step with each vehicle's monitors, and
 * serves them to callers. Display names are built as operator key, vehicle number and monitor
 * index joined by hyphens, both when records are generated and when they are derived on the fly.
 * Reads go through the display configuration provider, and writes and deletes go through the data
 * services. A failed save or delete response is rethrown as an exception. The operator settings
 * are read once in the constructor and shared by every method.
 */
using Prireto.Common.Core;
using Prireto.Evnolia.DataAccess.Domain.Asset;
using Prireto.Evnolia.DataAccess.Interfaces;
using Prireto.Evnolia.DataAccess.PostgreSQL.Extensions;
using Prireto.Evnolia.Domain.Asset;
using Prireto.Evnolia.Domain.Settings;
using Prireto.Evnolia.Services.API.Domain.Asset;
using Prireto.Evnolia.Services.API.Interfaces;
using Prireto.Evnolia.Services.API.Interfaces.Vehicle;
using Prireto.Evnolia.Services.API.Services.Extensions;

namespace Prireto.Evnolia.Services.API.Services.Asset
{
  public class DisplayConfigurationServices : IDisplayConfigurationServices
  {
    private IVehicleServices _vehicleServices;
    private IDisplayConfigurationDataServices _displayConfigurationDataServices;
    private IDisplayConfigurationProvider _displayConfigurationProvider;
    private IOdooVehicleServices _odooVehicleServices;
    private readonly OperatorInfoSettings _operatorInfoSettings;

    public DisplayConfigurationServices(
      IVehicleServices vehicleServices,
      IOperatorInfoSettingsProvider operatorInfoSettingsProvider,
      IDisplayConfigurationDataServices displayConfigurationDataServices,
      IDisplayConfigurationProvider displayConfigurationProvider,
      IOdooVehicleServices odooVehicleServices)
    {
      _vehicleServices = vehicleServices;
      _displayConfigurationDataServices = displayConfigurationDataServices;
      _displayConfigurationProvider = displayConfigurationProvider;
      _odooVehicleServices = odooVehicleServices;
      // Get() is called only once per instance, so the Key used in every display name comes from
      // this snapshot.
      _operatorInfoSettings = operatorInfoSettingsProvider.Get();
    }
    /// <summary>
    /// Reconciles stored configurations with the loaded vehicles: missing display names are queued
    /// for insert and names no monitor produces are queued for delete, then both batches are
    /// applied.
    /// </summary>
    public async Task GenerateDisplayConfigurationAsync()
    {
      var vehicles = await _vehicleServices.LoadVehiclesAsync(true);
      // A failed vehicle load ends the method silently, with nothing inserted or deleted.
      if (!vehicles.IsSuccess)
      {
        return;
      }

      // Groups stored records by VehicleId so each vehicle below finds its records with one lookup
      // keyed by VehicleNo.
      var existingConfigs = _displayConfigurationProvider.DisplayConfigurations
            .GroupBy(x => x.VehicleId)
            .ToDictionary(
                g => g.Key,
                g => g.ToList());

      var inserted = new List<DisplayConfigurationDto>();
      var toDelete = new List<int>();

      // Only vehicles in the loaded list are visited, so stored records for vehicles missing from
      // it are neither checked nor deleted.
      foreach (var vehicle in vehicles.Value!)
      {
        var monitorInfos = vehicle.MonitorInfos ?? new List<MonitorInfo>();

        var expectedDisplayNames = monitorInfos
            .Where(m => !string.IsNullOrWhiteSpace(m.Name))
            .Select(m =>
            {
              // The index is the text after the last hyphen, so monitor "M-2" on vehicle "V7" with
              // key "OP" gives "OP-V7-2". A name with no hyphen is used whole.
              var monitorIndex = m.Name!.Split('-').LastOrDefault() ?? "Unknown";
              return $"{_operatorInfoSettings.Key}-{vehicle.VehicleNo}-{monitorIndex}";
            })
            .ToHashSet();

        var currentConfigs = existingConfigs.TryGetValue(vehicle.VehicleNo, out var found) ? found : new List<DisplayConfigurationDto>();
        // ToDictionary throws if two stored records for this vehicle share a DisplayName.
        var existingDisplayNames = currentConfigs.ToDictionary(x => x.DisplayName);

        // Add missing
        foreach (var name in expectedDisplayNames.Except(existingDisplayNames.Keys))
        {
          // New records carry no Id here; existing matching records are left as they are.
          inserted.Add(new DisplayConfigurationDto
          {
            VehicleId = vehicle.VehicleNo,
            DisplayName = name,
            SourceVehicleId = vehicle.VehicleNo.ToString(),
          });
        }

        // Queue for deletion
        toDelete.AddRange(currentConfigs
            .Where(x => !expectedDisplayNames.Contains(x.DisplayName))
            .Select(x => x.Id));
      }

      // Inserts run before deletes, so a failed save throws before any delete is attempted.
      if (inserted.Any())
      {
        var saved = await _displayConfigurationDataServices.SaveMultipleAsync(inserted);
        if (!saved.IsSuccess)
          throw new Exception(saved.Message);
      }
      if (toDelete.Any())
      {
        var deleted = await _displayConfigurationDataServices.DeleteMultipleAsync(toDelete);
        if (!deleted.IsSuccess)
          throw new Exception(deleted.Message);
      }
    }

    public List<DisplayConfigurationGroup> GetAllGrouped()
    {
      return _displayConfigurationProvider.DisplayConfigurations
          .Select(x => x.ToApi())
          .GroupBy(x => x.VehicleId)
          .Select(group => new DisplayConfigurationGroup
          {
            VehicleId = group.Key,
            Data = group.ToList()
          })
          .ToList();
    }

    /// <summary>
    /// Returns stored configurations only for vehicle numbers that the external vehicle service
    /// lists under this operator's key.
    /// </summary>
    public async Task<List<DisplayConfiguration>> GetAllOnboardedVehicleAsync()
    {
      var odooVehicle = await _odooVehicleServices.LoadByOperatorAsync(_operatorInfoSettings.Key);
      var onboardedVehicles = odooVehicle.Select(x => x.VehicleNo).ToList();
      var result = _displayConfigurationProvider.DisplayConfigurations
              .Where(x => onboardedVehicles.Contains(x.VehicleId))
              .Select(x => x.ToApi())
              .ToList();

      return result;
    }
    /// <summary>
    /// Builds unsaved names numbered from 1 to the DEM count for the given config. For example, a
    /// count of 2 on vehicle "V7" gives "OP-V7-1" and "OP-V7-2", and a count of zero gives an empty
    /// list.
    /// </summary>
    public async Task<List<DisplayConfiguration>> GetMonitorBySystemConfigurationAsync(int configId, string vehicleId)
    {
      var monitors = new List<DisplayConfiguration>();
      var demCount = await _vehicleServices.GetDemCountByConfigIdAsync(configId);
      for (int i = 1; i <= demCount; i++)
      {
        monitors.Add(new DisplayConfiguration { VehicleId = vehicleId, DisplayName = $"{_operatorInfoSettings.Key}-{vehicleId}-{i}" });
      }
      return monitors;
     }

    public IDictionary<string, DisplayConfiguration> GetMonitorsByVehicleId(string vehicleId)
    {
      var displayConfigurations = _displayConfigurationProvider.GetByVehicleId(vehicleId).Select(x => x.ToApi());
      return displayConfigurations.ToMonitors();
    }

    /// <summary>
    /// Stored records are read first, but an unsuccessful vehicle lookup returns an error response
    /// carrying the vehicle service's message.
    /// </summary>
    public async Task<Response<List<DisplayConfiguration>>> GetByVehicleIdAsync(string vehicleId)
    {
      var data = _displayConfigurationProvider.GetByVehicleId(vehicleId);
      var vehicle = await _vehicleServices.GetVehicleByIdAsync(vehicleId);
      if (!vehicle.IsSuccess)
      {
        return Response<List<DisplayConfiguration>>.Error(vehicle.Message);
      }
      var result = GetConfigurations(vehicle.Value!, data);
      return Response<List<DisplayConfiguration>>.Success(result);
    }

    /// <summary>
    /// The result is converted from the records the data service returns, not from the input list.
    /// </summary>
    public async Task<List<DisplayConfiguration>> SaveMultipleAsync(List<DisplayConfiguration> displayConfigurations)
    {
      var dtos = displayConfigurations.Select(x => x.ToDto()).ToList();

      var response = await _displayConfigurationDataServices.SaveMultipleAsync(dtos);
      if (!response.IsSuccess)
        throw new Exception(response.Message);

      return response.Value.Select(x => x.ToApi()).ToList();
    }

    /// <summary>
    /// Deletes every stored record for the vehicle and returns the value from the delete response.
    /// An empty id list is still passed to the data service.
    /// </summary>
    public async Task<List<int>> DeleteByVehicleIdAsync(string vehicleId)
    {
      var data = _displayConfigurationProvider.GetByVehicleId(vehicleId);

      var response = await _displayConfigurationDataServices.DeleteMultipleAsync(data.Select(x => x.Id).ToList());
      if (response.IsSuccess)
        return response.Value!;
      else
        throw new Exception(response.Message);
    }

    /// <summary>
    /// Stored records take precedence. When there are none, configurations are derived from monitor
    /// names without being saved.
    /// </summary>
    private List<DisplayConfiguration> GetConfigurations(Vehicle vehicle, IList<DisplayConfigurationDto> data)
    {
      // The non-short-circuit & still evaluates safely: null data makes both operands false, so
      // null or empty data falls through to derivation.
      if (data != null & data?.Count > 0)
      {
        return data.Select(x => x.ToApi()).ToList();
      }

      if (vehicle.MonitorInfos == null || vehicle.MonitorInfos.Count == 0)
      {
        return new List<DisplayConfiguration>();
      }
      var result = vehicle.MonitorInfos
                .Where(m => !string.IsNullOrWhiteSpace(m.Name))
                .Select(m =>
                {
                  // Uses the same naming as the generation step, but duplicates are kept here
                  // because the results are collected into a list rather than a set.
                  var monitorIndex = m.Name!.Split('-').LastOrDefault() ?? "Unknown";
                  return new DisplayConfiguration
                  {
                    VehicleId = vehicle.VehicleNo,
                    DisplayName = $"{_operatorInfoSettings.Key}-{vehicle.VehicleNo}-{monitorIndex}"
                  };
                })
                .ToList();
      return result;
    }
  }
}
