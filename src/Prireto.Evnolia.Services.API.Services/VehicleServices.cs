/*
 * Builds API vehicle, train and detail models by joining stored vehicle records with the
 * operator's latest MQTT heartbeats, the consist feed from lrvManagerServices, VPN or IP-address
 * data and an OpenWisp snapshot, and passes create, update, delete and save calls on to the
 * vehicle data service. Vehicle reads go through GenerateVehiclesAsync or GenerateVehicleAsync,
 * which load records and heartbeats together, fetch monitor parameters, build an
 * OnlineStatusSources and resolve monitor lists from each vehicle's display configuration. Train
 * reads map each consist through MapConsistDataToTrain, which rebuilds every unit the same way.
 * Settings captured in the constructor decide whether GTFS status is added and which monitor data
 * source is used.
 */
using System.Collections;
using System.Diagnostics;
using Prireto.Common.Core;
using Prireto.Common.Core.Model.Pagination;
using Prireto.Integration.Fortigate.Domain;
using Prireto.Integration.Fortigate.Interfaces;
using Prireto.Evnolia.DataAccess.Domain.Asset;
using Prireto.Evnolia.DataAccess.Interfaces;
using Prireto.Evnolia.DataAccess.PostgreSQL.Extensions;
using Prireto.Evnolia.Domain.Asset;
using Prireto.Evnolia.Domain.Enumerations;
using Prireto.Evnolia.Domain.Settings;
using Prireto.Evnolia.Services.API.Domain;
using Prireto.Evnolia.Services.API.Domain.Asset;
using Prireto.Evnolia.Services.API.Interfaces;
using Prireto.Evnolia.Services.API.Interfaces.Vehicle;
using Prireto.Evnolia.Services.API.Services.Extensions;
using Prireto.Evnolia.Services.API.Services.Utils;
using Prireto.Integration.MQTT.DataAccess.Interfaces;
using Prireto.Integration.MQTT.Domain;
using Prireto.Integration.MQTT.Interfaces;
using Prireto.Integration.MQTT.Messages;
using Microsoft.Extensions.Logging;
using Prireto.Integration.OpenWisp.Services.API.Interfaces;
using Prireto.Integration.OpenWisp.Services.Domain;

namespace Prireto.Evnolia.Services.API.Services;

public class VehicleServices : IVehicleServices
{
    private readonly ILRVManagerServices lrvManagerServices;
    private readonly IFortigateServices fortigateServices;
    private readonly IVehicleDataServices vehicleDataServices;
    private readonly IUiccPropertyDataServices uiccPropertyDataServices;
    private readonly IMqttDataAccessServices mqttDataAccessServices;
    private readonly IGtfsApiStore gtfsApiStore;
    private readonly IProductTypeProvider productTypeProvider;
    private readonly IDemIpAddressProvider demIpAddressProvider;
    private readonly ISystemConfigurationProvider systemConfigurationProvider;
    private readonly MonitorOnlineCheckResolver monitorOnlineCheckResolver;
    private readonly IDisplayConfigurationProvider displayConfigurationProvider;
    /// <summary>
    /// Optional dependency that stays null when the constructor is given none; it is handed to
    /// OpenWispSnapshotLoader.LoadAsync as is whenever online-status sources are built.
    /// </summary>
    private readonly IOpenWispApiServices? openWispApiServices;

    private readonly ILogger<VehicleServices> _logger;

    /// <summary>
    /// Settings values fetched once when the service is constructed and then reused by every call
    /// instead of being read again per request.
    /// </summary>
    private readonly VehicleInfoSettings _vehicleInfoSettings;
    /// <summary>
    /// Supplies the operator key for heartbeat queries, the HasGtfsInfo switch, the UseIpSec switch
    /// that picks the monitor data source, and the OnlineCheck value.
    /// </summary>
    private readonly OperatorInfoSettings _operatorInfoSettings;
    private readonly MqttClientSettings _mqttClientSettings;

    public VehicleServices(
        ILRVManagerServices lrvManagerServices,
        IFortigateServices fortigateServices,
        IVehicleDataServices vehicleDataServices,
        IUiccPropertyDataServices uiccPropertyDataServices,
        IMqttDataAccessServices mqttDataAccessServices,
        IVehicleInfoSettingsProvider vehicleInfoSettingsProvider,
        IMqttClientSettingsProvider mqttClientSettingsProvider,
        IOperatorInfoSettingsProvider operatorInfoSettingsProvider,
        IGtfsApiStore gtfsApiStore,
        IProductTypeProvider productTypeProvider,
        IDemIpAddressProvider demIpAddressProvider,
        ISystemConfigurationProvider systemConfigurationProvider,
        MonitorOnlineCheckResolver monitorOnlineCheckResolver,
        IDisplayConfigurationProvider displayConfigurationProvider,
        ILoggerFactory loggerFactory,
        IOpenWispApiServices? openWispApiServices = null)
    {
        this.lrvManagerServices = lrvManagerServices;
        this.fortigateServices = fortigateServices;
        this.vehicleDataServices = vehicleDataServices;
        this.uiccPropertyDataServices = uiccPropertyDataServices;
        this.mqttDataAccessServices = mqttDataAccessServices;
        this.gtfsApiStore = gtfsApiStore;
        this.productTypeProvider = productTypeProvider;
        this.demIpAddressProvider = demIpAddressProvider;
        this.systemConfigurationProvider = systemConfigurationProvider;
        this.monitorOnlineCheckResolver = monitorOnlineCheckResolver;
        this.displayConfigurationProvider = displayConfigurationProvider;
        this.openWispApiServices = openWispApiServices;
        
        _logger = loggerFactory.CreateLogger<VehicleServices>();

        // Each provider is queried a single time here, so the three settings objects this service
        // uses come from construction time.
        _vehicleInfoSettings = vehicleInfoSettingsProvider.Get();
        _operatorInfoSettings = operatorInfoSettingsProvider.Get();
        _mqttClientSettings = mqttClientSettingsProvider.Get();
    }


    public async Task<Response<IList<Vehicle>>> LoadVehiclesAsync(
        bool includeDevices = true)
    {
        try
        {
            // Loads every vehicle through the shared generator; with includeDevices false no
            // monitor list is built and no OpenWisp snapshot is loaded.
            return await GenerateVehiclesAsync(() => vehicleDataServices.LoadVehiclesAsync(true), includeDevices);
        }
        catch (Exception ex)
        {
            // Any exception is logged and turned into an error response, so callers always receive
            // a Response rather than an exception.
            _logger.LogError(ex, "Error on LoadVehiclesAsync with exception: [{exceptionMessage}]", ex.Message);
            return Response<IList<Vehicle>>.Error(ex.Message, nameof(LoadVehiclesAsync));
        }
    }

    /// <summary>
    /// Paged listing that maps only the stored fields. It adds no monitor info or GTFS status and
    /// has no try/catch, so data-service exceptions reach the caller.
    /// </summary>
    public async Task<PagedResult<Vehicle>> LoadVehiclesAsync(DynamicFilterParams filterParams)
    {
        var pagedResult = await vehicleDataServices.LoadVehiclesAsync(filterParams);
        var vehicles = pagedResult.Items.Select(dto =>
        {
            var vehicle = new Vehicle();
            vehicle.UpdateFrom(dto);
            return vehicle;
        }).ToList();
        
        // Paging metadata is copied unchanged from the data result, so TotalCount still reflects
        // the full filtered set and not just this page.
        return new PagedResult<Vehicle>()
        {
            Items = vehicles, TotalCount = pagedResult.TotalCount, PageNumber = pagedResult.PageNumber, PageSize = pagedResult.PageSize
        };
    }

    public async Task<Response<Vehicle>> LoadVehicleByIdAsync(string vehicleId, bool includeDevices = true)
    {
        try
        {
            // Looks the vehicle up without the data service's second-argument option, unlike
            // GetVehicleByIdAsync, and passes includeDevices as getMonitors so monitor resolution
            // can be skipped.
            return await GenerateVehicleAsync(() => vehicleDataServices.GetVehicleByIdAsync(vehicleId, false), getMonitors: includeDevices);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in LoadVehicleByIdAsync (VehicleId: {VehicleId}) - {Message}", vehicleId, ex.Message);
            return Response<Vehicle>.Error($"Failed to load vehicle {vehicleId}: {ex.Message}",
                nameof(LoadVehicleByIdAsync));
        }
    }

    public async Task<Response<IList<Train>>> LoadTrainAsync()
    {
        try
        {
            // The consist feed gets three seconds; if it does not answer in time, the resulting
            // cancellation ends up in the catch block as an error response.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            var consistDataResponse = await lrvManagerServices.GetVehiclesAsync(cts.Token);
            if (!consistDataResponse.IsSuccess)
            {
                _logger.LogError("Error on LoadTrains with exception: [{exceptionMessage}]", consistDataResponse.Message);
                return Response<IList<Train>>.Error(consistDataResponse.Message, nameof(LoadTrainAsync));
            }
            var vehicles = consistDataResponse.Value;
            var result = new List<Train>();
            foreach (var vehicle in vehicles)
            {
                var train = await MapConsistDataToTrain(vehicle);
                // A Train with a null or empty VehicleNo is dropped. MapConsistDataToTrain returns
                // its unfilled new Train when a consist has no TripId, when the master vehicle
                // load fails, or when an exception occurs.
                if (!string.IsNullOrEmpty(train.VehicleNo))
                {
                    result.Add(train);
                }
            }

            return Response<IList<Train>>.Success(result, "", nameof(LoadTrainAsync));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error on LoadTrains with exception: [{exceptionMessage}]", ex.Message);
            return Response<IList<Train>>.Error(ex.Message, nameof(LoadTrainAsync));
        }
    }

    public async Task<Response<Train>> LoadTrainAsync(string id)
    {
        try
        {
            // GetTrainConsist matches either the consist's VehicleId or one of its unit numbers,
            // and it returns an empty response object rather than null when nothing matches.
            var vehicle = await GetTrainConsist(id);
            // A blank VehicleId means no consist matched or the feed call failed, and both cases
            // are reported as the same error.
            if (string.IsNullOrWhiteSpace(vehicle.VehicleId))
            {
                return Response<Train>.Error("Unable to get train data", nameof(LoadTrainAsync));
            }
            
            var train = await MapConsistDataToTrain(vehicle);

            return Response<Train>.Success(train, "", nameof(LoadTrainAsync));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error on LoadTrains with exception: [{exceptionMessage}]", ex.Message);
            return Response<Train>.Error(ex.Message, nameof(LoadTrainAsync));
        }
    }

    public async Task<Response<IList<Vehicle>>> FilterVehiclesAsync(string vehicleType)
    {
        try
        {
            // Monitors are always resolved here, and the callback adds GTFS status only for
            // vehicles that have an asset type when the operator has GTFS data.
            return await GenerateVehiclesAsync(
                () => vehicleDataServices.FilterVehiclesAsync(vehicleType),
                true,
                async (vehicle, vehicleDto) =>
                {
                    if (vehicleDto.AssetType is not null && _operatorInfoSettings.HasGtfsInfo)
                    {
                        vehicle.GtfsStatus =
                            await GetGtfsStatusFromVehicleTypeAsync(vehicle.VehicleNo, vehicleDto.AssetType.Type);
                    }
                });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error on FilterVehiclesAsync with exception: [{exceptionMessage}]", ex.Message);
            return Response<IList<Vehicle>>.Error(ex.Message, nameof(FilterVehiclesAsync));
        }
    }

    public async Task<Response<IList<Vehicle>>> FilterVehiclesAsync(string vehicleType, string keywords)
    {
        try
        {
            return await GenerateVehiclesAsync(
                () => vehicleDataServices.FilterVehiclesAsync(vehicleType, keywords.Split(',')),
                true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error on FilterVehiclesAsync with exception: [{exceptionMessage}]", ex.Message);
            return Response<IList<Vehicle>>.Error(ex.Message, nameof(FilterVehiclesAsync));
        }
    }

    public async Task<Response<VehicleDetail>> GetVehicleWithDetailsByIdAsync(string id)
    {
        try
        {
            var vehicleResponse = await vehicleDataServices.GetVehicleWithDetailsByIdAsync(id);
            if (!vehicleResponse.IsSuccess)
            {
                return Response<VehicleDetail>.Error(vehicleResponse.Message, nameof(GetVehicleWithDetailsByIdAsync));
            }

            // A successful lookup with an empty Id is treated as "not found" and answered with an
            // empty VehicleDetail marked as success, not with an error.
            if (string.IsNullOrEmpty(vehicleResponse.Value.Id))
            {
                return Response<VehicleDetail>.Success(new VehicleDetail(), "", nameof(GetVehicleWithDetailsByIdAsync));
            }

            var vehicleDto = vehicleResponse.Value;
            
            var productTypeDtos = await productTypeProvider.GetProductTypesAsync();

            var vehicle = new VehicleDetail();
            // Product types are loaded fresh on each call and passed together with the configured
            // R1 slot, so the detail's product layout follows both the vehicle's products and that
            // setting.
            vehicle.UpdateFromIncludingProducts(vehicleDto, productTypeDtos.ToList(), _vehicleInfoSettings.R1Slot);
            
            // UICC properties are added after the product mapping, because they are attached to
            // the R1 and R5 products that mapping fills in.
            await ApplyUiccAsync(vehicle);

            return Response<VehicleDetail>.Success(vehicle, "", nameof(GetVehicleWithDetailsByIdAsync));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error on GetVehicleByIdAsync with exception: [{exceptionMessage}]", ex.Message);
            return Response<VehicleDetail>.Error(ex.Message, nameof(GetVehicleWithDetailsByIdAsync));
        }
    }

    /// <summary>
    /// Copies each stored UICC property onto the matching product of the detail, keyed by
    /// VehicleNo. A failed lookup or an empty list leaves the detail unchanged.
    /// </summary>
    private async Task ApplyUiccAsync(VehicleDetail vehicle)
    {
        var response = await uiccPropertyDataServices.GetByVehicleIdAsync(vehicle.VehicleNo);
        if (!response.IsSuccess || !response.Value.Any())
        {
            return;
        }

        foreach (var uiccProperty in response.Value)
        {
            // Null labels and values become empty strings, so the API model never carries nulls in
            // these two fields.
            var productProperty = new ProductProperty()
            {
                Id = uiccProperty.Id,
                Name = uiccProperty.Name,
                Label = uiccProperty.Label ?? string.Empty,
                Value = uiccProperty.Value ?? string.Empty
            };
            // Device types are compared without regard to case, and any type other than R5 or R1
            // is ignored.
            if (uiccProperty.DeviceType.Equals("R5", StringComparison.InvariantCultureIgnoreCase))
            {
                vehicle.R5.Vcg.Uicc.Properties.Add(productProperty);
            }
            else if (uiccProperty.DeviceType.Equals("R1", StringComparison.InvariantCultureIgnoreCase))
            {
                // R1 may be absent on the detail, so it is created on demand before a property is
                // added; the R5 branch does no such check and relies on R5 and its Vcg.Uicc chain
                // being present.
                vehicle.R1 ??= new R1Product();
                vehicle.R1.Vcg.Uicc.Properties.Add(productProperty);
            }
        }
    }

    public async Task<Response<Vehicle>> GetVehicleByIdAsync(string id)
    {
        // No try/catch wraps this method, so exceptions from the generator or from the callback
        // reach the caller.
        return await GenerateVehicleAsync(
            () => vehicleDataServices.GetVehicleByIdAsync(id, true),
            async (result, dto) =>
            {
                // The callback returns early at each step, so GTFS status is only set when the
                // operator has GTFS data and the vehicle has an asset type.
                if (!_operatorInfoSettings.HasGtfsInfo)
                {
                    return Response<Vehicle>.Success(result, "", nameof(GetVehicleByIdAsync));
                }

                var vehicleType = dto.AssetType?.Type;
                if (vehicleType is null)
                {
                    return Response<Vehicle>.Success(result, "", nameof(GetVehicleByIdAsync));
                }

                // Status is the plain ONLINE/OFFLINE lookup by VehicleNo; for "lrv" vehicles it
                // may then be overwritten below.
                result.GtfsStatus = GetGtfsStatus(result.VehicleNo.ToString());
                if (!vehicleType.Equals("lrv", StringComparison.OrdinalIgnoreCase))
                {
                    return Response<Vehicle>.Success(result, "", nameof(GetVehicleByIdAsync));
                }

                // For "lrv" vehicles the train is looked up by VehicleNo; on success its TrainId
                // is added as "trainId", and on failure GtfsStatus is replaced with "ERROR" while
                // the response itself still reports success.
                var trainResponse = await LoadTrainAsync(result.VehicleNo);
                if (trainResponse.IsSuccess)
                {
                    var train = trainResponse.Value;
                    result.AdditionalInfos["trainId"] = train.TrainId;
                }
                else
                {
                    result.GtfsStatus = "ERROR";
                }
                
                return Response<Vehicle>.Success(result, "", nameof(GetVehicleByIdAsync));
            });
    }

    public async Task<Response<Vehicle>> CreateVehicleAsync(VehicleCreateModel model)
    {
        // Existence is checked by VehicleNo; only a successful lookup with a non-empty Id blocks
        // creation, so a failed lookup lets creation go ahead.
        var vehicleResponse = await vehicleDataServices.GetVehicleByIdAsync(model.VehicleNo, false);
        if (vehicleResponse.IsSuccess && !string.IsNullOrEmpty(vehicleResponse.Value.Id))
        {
            return Response<Vehicle>.Error("Vehicle already exist", nameof(CreateVehicleAsync));
        }
        
        var newVehicle = new Vehicle();
        newVehicle.UpdateFrom(model);
        
        var createResponse = await vehicleDataServices.CreateVehicleAsync(newVehicle.ToVehicleDto(false));
        if (!createResponse.IsSuccess)
        {
            return Response<Vehicle>.Error(createResponse.Message, nameof(CreateVehicleAsync));
        }

        // The returned model is built from the DTO the data service gives back after saving, not
        // from the input model.
        var createdVehicle = new Vehicle();
        createdVehicle.UpdateFrom(createResponse.Value);
        
        return Response<Vehicle>.Success(createdVehicle, "", nameof(CreateVehicleAsync));
    }

    public async Task<Response<Vehicle>> UpdateVehicleAsync(string id, VehicleUpdateModel model)
    {
        var vehicle = new Vehicle();
        // The route id and the update model are merged into a Vehicle first, because the data
        // service takes a full DTO.
        vehicle.UpdateFrom(id, model);

        // The updated DTO goes through the shared generator, so the response includes freshly
        // resolved monitor info just like a read.
        return await GenerateVehicleAsync(
            () => vehicleDataServices.UpdateVehicleAsync(vehicle.ToVehicleDto(false)),
            async (result, dto) =>
            {
                if (dto.AssetType is not null && _operatorInfoSettings.HasGtfsInfo)
                {
                    // GTFS status here is resolved with the route id rather than the stored
                    // VehicleNo.
                    result.GtfsStatus = await GetGtfsStatusFromVehicleTypeAsync(id, dto.AssetType.Type);
                }

                return Response<Vehicle>.Success(result, "", nameof(UpdateVehicleAsync));
            });
    }

    public async Task<Response<bool>> DeleteVehicleAsync(string id)
    {
        return await vehicleDataServices.DeleteVehicleAsync(id);
    }

    public async Task<Response<bool>> UpdateVehiclesAsync(
        IList<Vehicle> vehicles,
        bool includeDeviceLatestOnline = false)
    {
        // The same flag drives both the DTO conversion and the save call, so latest-online device
        // data is either carried through both or dropped in both.
        var vehicleDtos = vehicles.Select(x => x.ToVehicleDto(includeDeviceLatestOnline)).ToList();
        return await vehicleDataServices.SaveVehiclesAsync(vehicleDtos, false, includeDeviceLatestOnline);
    }

    public async Task<int> GetDemCountByConfigIdAsync(int configId)
    {
        // Adds up the configured product totals for every product type that ProductTypeClassifier
        // classifies as Dem. For example, two such types with totals 3 and 4 give 7, and no such
        // types give 0.
        var productTypes = await productTypeProvider.GetProductTypesAsync();
        var demProductTypes = productTypes
            .Where(x => ProductTypeClassifier.Classify(x.Alias, x.Code) == SystemProductKind.Dem).ToList();
        return demProductTypes.Sum(x => systemConfigurationProvider.GetTotalProducts(configId, x.Id));
    }

    /// <summary>
    /// Shared list builder. The optional callback runs only when getMonitors is true, after monitor
    /// infos are set, and it changes the vehicle in place.
    /// </summary>
    private async Task<Response<IList<Vehicle>>> GenerateVehiclesAsync(
        Func<Task<Response<IList<VehicleDto>>>> loadVehicles,
        bool getMonitors,
        Func<Vehicle, VehicleDto, Task>? addConditionalItem = null)
    {
        // Both tasks start before either is awaited, so the vehicle query and the heartbeat query
        // run at the same time.
        var vehiclesTask = loadVehicles();
        var mqttHeartbeatsTask = mqttDataAccessServices.LoadLatestHeartbeatsByOperatorAsync(_operatorInfoSettings.Key);
        await Task.WhenAll(vehiclesTask, mqttHeartbeatsTask);
        var vehicleResponse = await vehiclesTask;
        var mqttHeartbeats = await mqttHeartbeatsTask;
        if (!vehicleResponse.IsSuccess)
        {
            return Response<IList<Vehicle>>.Error(vehicleResponse.Message, nameof(GenerateVehiclesAsync));
        }

        // Monitor parameters are fetched even when getMonitors is false, and the call happens only
        // after the vehicle load has succeeded.
        var (fortigateConnections, demIpAddressDict) = await GetMonitorInfoParameters();

        var result = new List<Vehicle>();
        var vehicleDtos = vehicleResponse.Value;
        // Online-status sources are built lazily the first time a vehicle needs monitors and then
        // shared by all later vehicles, so the OpenWisp snapshot is loaded at most once per call
        // and never when the list is empty.
        OnlineStatusSources? sources = null;
        foreach (var dto in vehicleDtos)
        {
            var vehicle = new Vehicle();
            vehicle.UpdateFrom(dto);
            if (!getMonitors)
            {
                result.Add(vehicle);
            }
            else
            {
                var assets = displayConfigurationProvider.GetByVehicleId(dto.Id);
                var monitors = assets.Select(x => x.ToApi()).ToMonitors();

                sources ??= await BuildOnlineStatusSourcesAsync(mqttHeartbeats, fortigateConnections);

                // Monitors come from the display configuration for the vehicle's Id, get their
                // online status from the shared sources, and are expanded into info entries using
                // the IP-address dictionary.
                vehicle.MonitorInfos = sources
                    .ResolveOnlineStatus(dto.Id, monitors)
                    .GenerateMonitorInfoList(demIpAddressDict);

                if (addConditionalItem is not null)
                {
                    await addConditionalItem(vehicle, dto);
                }

                result.Add(vehicle);
            }
        }

        return Response<IList<Vehicle>>.Success(result, "", nameof(GenerateVehiclesAsync));
    }

    /// <summary>
    /// Single-vehicle version of the list builder. Unlike the list version, the callback runs
    /// whether or not monitors were requested, and its Response becomes the method's result.
    /// </summary>
    private async Task<Response<Vehicle>> GenerateVehicleAsync(Func<Task<Response<VehicleDto>>> getVehicle,
        Func<Vehicle, VehicleDto, Task<Response<Vehicle>>>? addConditionalItem = null, bool getMonitors = true)
    {
        var vehicleTask = getVehicle();
        var mqttHeartbeatsTask = mqttDataAccessServices.LoadLatestHeartbeatsByOperatorAsync(_operatorInfoSettings.Key);
        await Task.WhenAll(vehicleTask, mqttHeartbeatsTask);
        var vehicleResponse = await vehicleTask;
        var mqttHeartbeats = await mqttHeartbeatsTask;
        if (!vehicleResponse.IsSuccess)
        {
            return Response<Vehicle>.Error(vehicleResponse.Message, nameof(GenerateVehicleAsync));
        }

        var (fortigateConnections, demIpAddressDict) = await GetMonitorInfoParameters();

        var dto = vehicleResponse.Value;

        var result = new Vehicle();
        result.UpdateFrom(dto);
        var assets = displayConfigurationProvider.GetByVehicleId(dto.Id);
        var monitors = assets.Select(x => x.ToApi()).ToMonitors();

        // When monitors are skipped, MonitorInfos keeps whatever UpdateFrom left in it, and no
        // OpenWisp snapshot is loaded.
        if (getMonitors)
        {
            var sources = await BuildOnlineStatusSourcesAsync(mqttHeartbeats, fortigateConnections);
            result.MonitorInfos = sources
                .ResolveOnlineStatus(dto.Id, monitors)
                .GenerateMonitorInfoList(demIpAddressDict);
        }

        if (addConditionalItem is not null)
        {
            return await addConditionalItem(result, dto);
        }

        return Response<Vehicle>.Success(result, "", nameof(GenerateVehicleAsync));
    }

    /// <summary>
    /// Gathers everything online-status resolution needs in one object: settings values, the given
    /// heartbeats and VPN connections, a fresh OpenWisp snapshot with its staleness and check time,
    /// and monitor checks from the resolver.
    /// </summary>
    private async Task<OnlineStatusSources> BuildOnlineStatusSourcesAsync(
        IList<MTMqttHeartbeat> mqttHeartbeats,
        IList<VPNConnection> fortigateConnections)
    {
        var snapshot = await OpenWispSnapshotLoader.LoadAsync(openWispApiServices, _logger);
        return new OnlineStatusSources(
            operatorKey: _operatorInfoSettings.Key,
            onlineIndicatorSecond: _mqttClientSettings.OnlineIndicatorSecond,
            r5Slot: _vehicleInfoSettings.R5Slot,
            onlineCheck: _operatorInfoSettings.OnlineCheck,
            mqttHeartbeats: mqttHeartbeats,
            vpnConnections: fortigateConnections,
            openWispDevices: snapshot.Devices,
            openWispIsStale: snapshot.IsStale,
            openWispLastCheckedUtc: snapshot.LastCheckedUtc,
            monitorOnlineChecks: monitorOnlineCheckResolver.Build());
    }

    /// <summary>
    /// Exactly one of the two results is filled, depending on UseIpSec. With it set, VPN
    /// connections come from the Fortigate service and a failed or null result leaves the list
    /// empty; without it, DEM IP addresses are loaded and the connection list stays empty.
    /// </summary>
    private async Task<(IList<VPNConnection> FortigateConnections, IDictionary<string, string> DemIpAddressDict)>
        GetMonitorInfoParameters()
    {
        IList<VPNConnection> fortigateConnections = new List<VPNConnection>();
        IDictionary<string, string> demIpAddressDict = new Dictionary<string, string>();
        if (_operatorInfoSettings.UseIpSec)
        {
            var result = await fortigateServices.LoadConnectionInfoAsync();
            if (result is { IsSuccess: true })
            {
                fortigateConnections = result.Value;
            }
        }
        else
        {
            demIpAddressDict = await demIpAddressProvider.GetIpAddressesAsync();
        }

        return (fortigateConnections, demIpAddressDict);
    }

    /// <summary>
    /// Fetches the entire consist list under a three-second timeout and picks the first consist
    /// that matches id. A failed fetch or no match gives an empty response object instead of null.
    /// </summary>
    private async Task<LRVConsistDataResponse> GetTrainConsist(string id)
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
        var consistDataResponse = await lrvManagerServices.GetVehiclesAsync(cts.Token);
        if (!consistDataResponse.IsSuccess)
        {
            return new LRVConsistDataResponse();
        }

        var vehicles = consistDataResponse.Value;
        // VehicleId is matched without regard to case, while unit numbers match exactly after
        // "LRV" is removed. For example, the entry "LRV205" matches the id "205".
        return vehicles.FirstOrDefault(x =>
            (!string.IsNullOrWhiteSpace(x.VehicleId) && x.VehicleId.Equals(id, StringComparison.InvariantCultureIgnoreCase)) ||
            (x.OrderedConsist != null &&
             x.OrderedConsist
                 .Select(y => y.Replace("LRV", ""))
                 .Any(yId => yId == id))) ?? new LRVConsistDataResponse();
    }

    /// <summary>
    /// Returns "ONLINE" or "OFFLINE" when a label can be resolved. It returns "UNKNOWN" for an
    /// "lrv" vehicle with no matching consist and also when an exception occurs, since the catch
    /// falls through to that return.
    /// </summary>
    private async Task<string> GetGtfsStatusFromVehicleTypeAsync(string vehicleId, string vehicleType)
    {
        try
        {
            if (vehicleType.Equals("lrv", StringComparison.InvariantCultureIgnoreCase))
            {
                // For "lrv" vehicles the GTFS label is the consist's VehicleId and not the
                // vehicle's own id.
                var lrvConsistData = await GetTrainConsist(vehicleId);
                if (!string.IsNullOrEmpty(lrvConsistData.VehicleId))
                {
                    return GetGtfsStatus(lrvConsistData.VehicleId);
                }
            }
            else
            {
                return GetGtfsStatus(vehicleId);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error on GetGTFSStatus with exception: [{exceptionMessage}]", ex.Message);
        }

        return "UNKNOWN";
    }

    private string GetGtfsStatus(string vehicleLabel)
    {
        // Status depends only on whether the label is a key in the store's active vehicle
        // positions at the moment of the call.
        return gtfsApiStore.ActiveVehiclePositions.ContainsKey(vehicleLabel) ? "ONLINE" : "OFFLINE";
    }

    /// <summary>
    /// Builds a Train from one consist entry. Work happens only when TripId is set; otherwise, or
    /// after an exception, the new empty Train is returned.
    /// </summary>
    private async Task<Train> MapConsistDataToTrain(LRVConsistDataResponse response)
    {
        var stopwatch = new Stopwatch();
        var result = new Train();

        stopwatch.Start();
        try
        {
            // The master vehicle number is MasterLRV with "LRV" removed, so "LRV205" becomes
            // "205"; a null response or master gives an empty string.
            var vehicleNo = response?.MasterLRV?.Replace("LRV", "") ?? string.Empty;
            if (!string.IsNullOrEmpty(response?.TripId))
            {
                var vehicleTask = vehicleDataServices.GetVehicleByIdAsync(vehicleNo, true);
                var mqttHeartbeatsTask =
                    mqttDataAccessServices.LoadLatestHeartbeatsByOperatorAsync(_operatorInfoSettings.Key);
                await Task.WhenAll(vehicleTask, mqttHeartbeatsTask);
                var vehicleResponse = await vehicleTask;
                var mqttHeartbeats = await mqttHeartbeatsTask;
                if (!vehicleResponse.IsSuccess)
                {
                    // This early return leaves the method before the stopwatch is stopped, so
                    // nothing is logged for a failed master vehicle load.
                    return result;
                }

                var vehicle = vehicleResponse.Value;
                result.UpdateFrom(vehicle);
                // Consist data is applied after the stored vehicle, so any field set by both ends
                // up with the consist value.
                result.UpdateFrom(response);
                
                // The monitor list is reset so it collects only the entries of the units added
                // below, giving the train the combined monitors of all its units.
                result.MonitorInfos = [];
                
                if (!string.IsNullOrWhiteSpace(response.VehicleId))
                {
                    result.GtfsStatus = GetGtfsStatus(response.VehicleId);
                }
                
                var (fortigateConnections, demIpAddressDict) = await GetMonitorInfoParameters();

                var sources = await BuildOnlineStatusSourcesAsync(mqttHeartbeats, fortigateConnections);
                // One set of sources is shared by every unit, while each unit is fetched one at a
                // time in consist order.
                foreach (var consistItem in response.OrderedConsist ?? [])
                {
                    // Entries whose number does not parse as an int are skipped, such as "LRVA".
                    // Parsing also normalizes the number, so "LRV012" is looked up as "12".
                    if (!int.TryParse(consistItem.Replace("LRV", ""), out var unitNo))
                    {
                        continue;
                    }

                    var unitResponse = await vehicleDataServices.GetVehicleByIdAsync(unitNo.ToString(), true);
                    // Units that fail to load or come back with an empty Id are left out of both
                    // Consist and the combined monitor list.
                    if (!unitResponse.IsSuccess || string.IsNullOrEmpty(unitResponse.Value.Id))
                    {
                        continue;
                    }

                    var unit = unitResponse.Value;
                    var consist = new Vehicle();
                    consist.UpdateFrom(unit);
                    // Every unit inherits the train-level GTFS status, which is left unset when
                    // the consist has no VehicleId.
                    consist.GtfsStatus = result.GtfsStatus;
                    var assets = displayConfigurationProvider.GetByVehicleId(unit.Id);
                    var monitors = assets.Select(x => x.ToApi()).ToMonitors();
                    consist.MonitorInfos = sources
                        .ResolveOnlineStatus(unit.Id, monitors)
                        .GenerateMonitorInfoList(demIpAddressDict);

                    foreach (var monitorInfo in consist.MonitorInfos)
                    {
                        result.MonitorInfos.Add(monitorInfo);
                    }
                    
                    result.Consist.Add(consist);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error on MapConsistDataToTrain with exception: [{exceptionMessage}]", ex.Message);
        }

        stopwatch.Stop();
        // Elapsed time is logged at debug level for successful runs, for consists without a TripId
        // and for caught exceptions.
        _logger.LogDebug("Get Train Data [{trainNumber}], elapsed time [{elapsed}]", response?.TrainNumber,
            stopwatch.Elapsed);

        return result;
    }
}
