/*
 * Enriches stored vehicle records with onboarding information and saves them through the vehicle
 * data services, optionally fetching the vehicle's products first. The information comes from a
 * per-vehicle cache entry, from an HTTP list returned as a JSON object keyed by vehicle number, or
 * from an Excel worksheet. Public methods load one vehicle or all of them and merge the onboarding
 * data into each VehicleDto. They then hand off to DoSaveOnboardingDataAsync or its sequential
 * list wrapper. SyncVehicleAsync reads the "OnboardingVehicle:{id}" cache entries that
 * GetOnboardingDataListFromApiAsync writes when storeItemToCache is true, so a sync finds cached
 * data only after that call has run.
 */
using System.Data;
using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;
using Prireto.Common.Abstractions.Caching;
using Prireto.Common.Core;
using Prireto.Common.Core.Configuration;
using Prireto.Common.Core.Extensions;
using Prireto.Common.Core.Utils;
using Prireto.Evnolia.Domain.Asset;
using Prireto.Evnolia.Domain.Settings;
using Prireto.Evnolia.DataAccess.Domain.Asset;
using Prireto.Evnolia.DataAccess.Interfaces;
using Prireto.Evnolia.DataAccess.PostgreSQL.Extensions;
using Prireto.Evnolia.Services.API.Interfaces;
using Prireto.Evnolia.Services.API.Interfaces.Vehicle;
using Prireto.Evnolia.Services.API.Services.Extensions;
using Microsoft.Extensions.Logging;

namespace Prireto.Evnolia.Services.API.Services;

public class VehicleOnboardingServices : IVehicleOnboardingServices
{
    private readonly IVehicleDataServices _vehicleDataServices;
    private readonly IProductServices _productServices;
    private readonly ICacheService _cacheService;
    private readonly OnboardingInfoSettings _onboardingInfoSettings;
    private readonly HttpClient _httpClient;
    private readonly ILogger<VehicleOnboardingServices> _logger;
    private const string OnboardingVehicleListCachedKey = "OnboardingVehicleList";

    private const string OnboardingListApi = "/api/twh/onboarding-list";

    public VehicleOnboardingServices(IVehicleDataServices vehicleDataServices, IProductServices productServices,
        ICacheService cacheService, IOnboardingInfoSettingsProvider onboardingInfoSettingsProvider,
        IHttpClientFactory httpClientFactory, ILoggerFactory loggerFactory)
    {
        _vehicleDataServices = vehicleDataServices;
        _productServices = productServices;
        _cacheService = cacheService;
        _onboardingInfoSettings = onboardingInfoSettingsProvider.Get();
        _httpClient = httpClientFactory.CreateClient();
        _logger = loggerFactory.CreateLogger<VehicleOnboardingServices>();
    }

    /// <summary>
    /// The asset type is updated first, and a failure there stops the sync. Whether a cache entry
    /// existed sets includePropsFromOnboardingFile on save, so onboarding properties are written
    /// only when cached data was merged. With the default skipProducts this is a plain
    /// SaveVehicleAsync with no product lookup.
    /// </summary>
    public async Task<Response<bool>> SyncVehicleAsync(VehicleDto dto, bool skipProducts = true)
    {
        var updateAssetTypeResponse = _vehicleDataServices.UpdateVehicleAssetType(dto);
        if (!updateAssetTypeResponse.IsSuccess)
        {
            return Response<bool>.Error("Error on update vehicle asset type", nameof(SyncVehicleAsync));
        }

        var cachedData =
            await _cacheService.GetMemoryPackAsync<VehicleOnboardingData>($"OnboardingVehicle:{dto.Id}");
        var hasCache = cachedData is not null;
        if (hasCache)
        {
            dto.UpdateFrom(cachedData!);
        }

        var result = await DoSaveOnboardingDataAsync(dto, false, hasCache, skipProducts);

        return result;
    }

    /// <summary>
    /// Loads the vehicle with the second flag false, recomputes its asset type and saves it without
    /// onboarding properties.
    /// </summary>
    public async Task<Response<bool>> SyncVehicleAssetTypeAsync(string id)
    {
        var vehicleResponse = await _vehicleDataServices.GetVehicleByIdAsync(id, false);
        if (!vehicleResponse.IsSuccess)
        {
            return Response<bool>.Error($"Error on retrieving vehicle {id}", nameof(SyncVehicleAssetTypeAsync));
        }

        var dto = vehicleResponse.Value;
        var updateAssetTypeResponse = _vehicleDataServices.UpdateVehicleAssetType(dto);
        if (!updateAssetTypeResponse.IsSuccess)
        {
            return Response<bool>.Error("Error on update vehicle asset type", nameof(SyncVehicleAssetTypeAsync));
        }

        var saveResult = await _vehicleDataServices.SaveVehicleAsync(dto, false);

        return saveResult;
    }

    /// <summary>
    /// Saves every vehicle one by one with a product lookup but without onboarding properties.
    /// isAllProducts chooses between the full product query and the IP camera config query.
    /// </summary>
    public async Task<Response<bool>> SaveOnboardingDataAsync(bool isAllProducts = true)
    {
        var vehicleResponse = await _vehicleDataServices.LoadVehiclesAsync(true);
        if (!vehicleResponse.IsSuccess)
        {
            return Response<bool>.Error(vehicleResponse.Message, nameof(SaveOnboardingDataAsync));
        }

        var savedResult = await DoSaveOnboardingDataListAsync(vehicleResponse.Value, isAllProducts);

        return savedResult;
    }

    /// <summary>
    /// Unlike the bulk variant, this save includes onboarding properties while still fetching
    /// products.
    /// </summary>
    public async Task<Response<bool>> SaveOnboardingDataByIdAsync(string id, bool isAllProducts = true)
    {
        var vehicleResponse = await _vehicleDataServices.GetVehicleByIdAsync(id, true);
        if (!vehicleResponse.IsSuccess)
        {
            return Response<bool>.Error(vehicleResponse.Message, nameof(SaveOnboardingDataByIdAsync));
        }

        var savedResult = await DoSaveOnboardingDataAsync(vehicleResponse.Value, isAllProducts, true, false);

        return savedResult;
    }

    /// <summary>
    /// The worksheet is read once and applied to every vehicle, then all vehicles are saved in one
    /// batch call. If the worksheet cannot be read, the vehicles are still saved unchanged.
    /// </summary>
    public async Task<Response<bool>> UpdateVehicleFromOnboardingExcelFileAsync()
    {
        var vehicleResponse = await _vehicleDataServices.LoadVehiclesAsync(true);
        if (!vehicleResponse.IsSuccess)
        {
            return Response<bool>.Error(vehicleResponse.Message, nameof(UpdateVehicleFromOnboardingExcelFileAsync));
        }

        var vehicles = vehicleResponse.Value;
        var dataTable = GetOnboardingDataTableFromFile();
        foreach (var dto in vehicles)
        {
            DoUpdateVehicleDtoFromOnboardingExcelFile(dto, dataTable);
        }

        var saveVehicleResult = await _vehicleDataServices.SaveVehiclesAsync(vehicles, true);

        return saveVehicleResult;
    }

    public async Task<Response<bool>> UpdateVehicleFromOnboardingExcelFileByIdAsync(string id)
    {
        var vehicleResponse = await _vehicleDataServices.GetVehicleByIdAsync(id, true);
        if (!vehicleResponse.IsSuccess)
        {
            return Response<bool>.Error(vehicleResponse.Message,
                nameof(UpdateVehicleFromOnboardingExcelFileByIdAsync));
        }

        var dto = vehicleResponse.Value;
        var dataTable = GetOnboardingDataTableFromFile();

        DoUpdateVehicleDtoFromOnboardingExcelFile(dto, dataTable);
        var saveResult = await _vehicleDataServices.SaveVehicleAsync(dto, true);

        return saveResult;
    }

    /// <summary>
    /// Expects a root JSON object whose property names are vehicle numbers and whose values
    /// UpdateFrom parses using the onboarding settings. For example, {"123": {...}} yields an entry
    /// under "123".
    /// </summary>
    public async Task<Response<IDictionary<string, VehicleOnboardingData>>> GetOnboardingDataListFromApiAsync(
        bool storeItemToCache = false)
    {
        var parseApiResponse = await _httpClient.GetAndParseAsync<JsonDocument>(OnboardingListApi);
        if (!parseApiResponse.IsSuccess)
        {
            return Response<IDictionary<string, VehicleOnboardingData>>.Error(parseApiResponse.Message,
                nameof(GetOnboardingDataListFromApiAsync));
        }

        // The using declaration disposes the JsonDocument, whose buffers are pooled, on return. A
        // using declaration accepts null, so the null check below still runs.
        using var jsonDocument = parseApiResponse.Value;
        if (jsonDocument == null)
        {
            return Response<IDictionary<string, VehicleOnboardingData>>.Error("Failed to parse data from API",
                nameof(GetOnboardingDataListFromApiAsync));
        }

        var result = new Dictionary<string, VehicleOnboardingData>();
        var rootElement = jsonDocument.RootElement;
        var rootElementKeys = rootElement.EnumerateObject().Select(prop => prop.Name).ToList();
        foreach (var vehicleNo in rootElementKeys)
        {
            if (rootElement.TryGetProperty(vehicleNo, out var jsonObject))
            {
                var data = new VehicleOnboardingData();
                data.UpdateFrom(jsonObject, _onboardingInfoSettings);

                result.Add(vehicleNo, data);

                // Without caching the loop only builds the dictionary. With caching, each entry is
                // also written, one awaited write at a time, under the key SyncVehicleAsync reads.
                if (!storeItemToCache)
                {
                    continue;
                }

                // Store items to cache
                await _cacheService.SetMemoryPackAsync($"OnboardingVehicle:{vehicleNo}", data);
            }
        }

        return Response<IDictionary<string, VehicleOnboardingData>>.Success(result);
    }

    public async Task<Response<bool>> UpdateVehicleFromOnboardingApiAsync()
    {
        var vehicleResponse = await _vehicleDataServices.LoadVehiclesAsync(true);
        if (!vehicleResponse.IsSuccess)
        {
            return Response<bool>.Error(vehicleResponse.Message, nameof(UpdateVehicleFromOnboardingApiAsync));
        }

        // The list is fetched without caching. Vehicles missing from it are saved unchanged.
        var onboardingDataResponse = await GetOnboardingDataListFromApiAsync();
        if (!onboardingDataResponse.IsSuccess)
        {
            return Response<bool>.Error(onboardingDataResponse.Message, nameof(UpdateVehicleFromOnboardingApiAsync));
        }

        // Each iteration changes only its own DTO and only reads the dictionary. The save
        // afterwards is sequential and includes onboarding properties, with products from the IP
        // camera config.
        ParallelOptions options = new ParallelOptions { MaxDegreeOfParallelism = 100 };
        var vehicles = vehicleResponse.Value;
        Parallel.ForEach(vehicles, options, dto =>
        {
            DoUpdateVehicleDtoFromOnboardingListApi(dto, onboardingDataResponse.Value);
        });


        var saveVehicleResult = await DoSaveOnboardingDataListAsync(vehicles, false, true);

        return saveVehicleResult;
    }

    public async Task<Response<bool>> UpdateVehicleFromOnboardingApiByIdAsync(string id)
    {
        var vehicleResponse = await _vehicleDataServices.GetVehicleByIdAsync(id, true);
        if (!vehicleResponse.IsSuccess)
        {
            return Response<bool>.Error(vehicleResponse.Message, nameof(UpdateVehicleFromOnboardingApiByIdAsync));
        }

        var onboardingDataResponse = await GetOnboardingDataListFromApiAsync();
        if (!onboardingDataResponse.IsSuccess)
        {
            return Response<bool>.Error(onboardingDataResponse.Message, nameof(UpdateVehicleFromOnboardingApiByIdAsync));
        }

        var dto = vehicleResponse.Value;
        DoUpdateVehicleDtoFromOnboardingListApi(dto, onboardingDataResponse.Value);

        // Saves with onboarding properties and an IP camera config product lookup, the same as the
        // bulk API path.
        var saveVehicleResult = await DoSaveOnboardingDataAsync(dto, false, true, false);

        return saveVehicleResult;
    }

    #region Private Methods

    /// <summary>
    /// Processes vehicles strictly in order and stops at the first failed save, returning its
    /// message. Vehicles before it stay saved and later ones are not processed. With three vehicles
    /// where the second fails, only the first is saved.
    /// </summary>
    private async Task<Response<bool>> DoSaveOnboardingDataListAsync(IList<VehicleDto> dtos, bool isAllProducts,
        bool includePropsFromOnboardingFile = false)
    {
        var totalVehicle = dtos.Count;

        for (var i = 0; i < totalVehicle; i++)
        {
            var dto = dtos[i];
            _logger.LogDebug("Processing vehicle [{vehicleNo}]. [{currentVehicle}] from [{totalVehicle}] vehicles",
                dto.Id, i + 1, totalVehicle);
            var result = await DoSaveOnboardingDataAsync(dto, isAllProducts, includePropsFromOnboardingFile, false);
            if (!result.IsSuccess)
            {
                _logger.LogError(
                    "Failed in processing vehicle [{vehicleNo}] with exception [{exceptionMessage}]",
                    dto.Id, result.Message);
                return Response<bool>.Error(result.Message, nameof(DoSaveOnboardingDataListAsync));
            }

            _logger.LogDebug("Finished vehicle [{vehicleNo}]. [{currentVehicle}] from [{totalVehicle}] vehicles",
                dto.Id, i + 1, totalVehicle);
        }

        return Response<bool>.Success(true, "", nameof(DoSaveOnboardingDataListAsync));
    }

    /// <summary>
    /// With skipProducts the vehicle is saved alone. Otherwise products come from the full query or
    /// the IP camera config query. A failed lookup is ignored, so the vehicle is still saved
    /// without new products. On this path SaveVehicleWithDetailsAsync receives skipProducts as
    /// false.
    /// </summary>
    private async Task<Response<bool>> DoSaveOnboardingDataAsync(VehicleDto dto, bool isAllProducts,
        bool includePropsFromOnboardingFile = false, bool skipProducts = true)
    {
        if (skipProducts)
        {
            var saveResult = await _vehicleDataServices.SaveVehicleAsync(dto, includePropsFromOnboardingFile);

            return saveResult;
        }

        Response<IList<ProductDto>> productResponse = isAllProducts
            ? await _productServices.GetProductsAsync(dto.Id, dto.R5IpAddress)
            : await _productServices.GetProductsFromIpCamConfigAsync(dto.Id, dto.R5IpAddress);
        if (productResponse.IsSuccess)
        {
            dto.Products.AddRange(productResponse.Value);
        }

        var saveVehicleResult =
            await _vehicleDataServices.SaveVehicleWithDetailsAsync(dto, includePropsFromOnboardingFile, skipProducts,
                isAllProducts);

        return saveVehicleResult;
    }

    private void DoUpdateVehicleDtoFromOnboardingExcelFile(VehicleDto dto, DataTable? dataTable)
    {
        if (dataTable is null)
        {
            return;
        }

        // Keeps the newest row per vehicle id. Rows are sorted by id and then by date descending,
        // and GroupBy keeps that order within each group, so First takes the latest row. Example:
        // two rows for id 12, one earlier and one later, leave only the later one.
        var rows = dataTable.Rows.ToList()
            .OrderBy(x => x.GetInteger(_onboardingInfoSettings.VehicleIdColumnName))
            .ThenByDescending(x => x.GetDateTime(_onboardingInfoSettings.DateColumnName))
            .GroupBy(x => x.GetInteger(_onboardingInfoSettings.VehicleIdColumnName))
            .Select(x => x.First())
            .ToList();

        // Matching compares the string form of the integer id with dto.Id, so a dto.Id of "012"
        // does not match a cell value of 12. When nothing matches, row is null when passed to
        // UpdateFrom.
        var row = rows.FirstOrDefault(x =>
            x.GetInteger(_onboardingInfoSettings.VehicleIdColumnName).ToString().Equals(dto.Id));

        dto.UpdateFrom(row, _onboardingInfoSettings);
    }

    private static void DoUpdateVehicleDtoFromOnboardingListApi(VehicleDto dto,
        IDictionary<string, VehicleOnboardingData>? onboardingDict)
    {
        // A null dictionary, or an id that is not in it, leaves the DTO unchanged.
        if (onboardingDict is not null && onboardingDict.TryGetValue(dto.Id, out var onboardingData))
        {
            dto.UpdateFrom(onboardingData);
        }
    }

    /// <summary>
    /// The path is the configured working directory, passed through
    /// FileHelper.EnsureTrailingDelimiter, plus the configured file name. An empty sheetName falls
    /// back to the configured sheet, and the header row comes from settings. Read time is logged at
    /// debug level.
    /// </summary>
    private DataTable? GetOnboardingDataTableFromFile(string sheetName = "")
    {
        var workingDirectory = ConfigurationHelper.Get().GetString("Application:WorkingDirectory");
        workingDirectory = FileHelper.EnsureTrailingDelimiter(workingDirectory);
        var filePath = workingDirectory + _onboardingInfoSettings.FileName;

        _logger.LogDebug("Start reading onboarding excel file");
        Stopwatch sw = new();
        sw.Start();
        var selectedSheetName = string.IsNullOrEmpty(sheetName) ? _onboardingInfoSettings.SheetName : sheetName;
        var response = ExcelHelper.ReadWorksheetFromFile(filePath, selectedSheetName,
            _onboardingInfoSettings.HeaderRowNumber);
        sw.Stop();
        _logger.LogDebug("Finished reading onboarding excel file in [{executionTime}] ms", sw.ElapsedMilliseconds);

        return response;
    }

    #endregion
}
