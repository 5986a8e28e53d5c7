/*
 * Wraps the system configuration and asset type data services in methods that return Response
 * objects. Each load asks the data service for rows. A failed call becomes an Error response
 * tagged with the calling method's name; otherwise the rows go to SystemConfigurationBuilder. For
 * an unregistered vehicle, the config id comes from matching the vehicle against asset types,
 * either by vehicle number range or by fleet id list. If no asset type matches, the code reads a
 * CSV in the configured working directory instead.
 */
using Prireto.Common.Core;
using Prireto.Common.Core.Extensions;
using Prireto.Evnolia.DataAccess.PostgreSQL.Extensions;
using Prireto.Evnolia.Services.API.Domain.Asset;
using Prireto.Evnolia.Services.API.Interfaces;

using Microsoft.Extensions.Logging;

using System.Linq;
using System.Threading.Tasks;



namespace Prireto.Evnolia.Services.API.Services.Asset
{
    public class SystemConfigurationServices : ISystemConfigurationServices
    {
        /// <summary>
        /// Source of configuration rows for every public method here; set once in the constructor.
        /// </summary>
        private Prireto.Evnolia.DataAccess.Interfaces.ISystemConfigurationDataServices _systemConfigurationDataServices;

        /// <summary>
        /// Used only by the unregistered-vehicle lookup, to read the asset types that map a vehicle
        /// to a config id.
        /// </summary>
        private Prireto.Evnolia.DataAccess.Interfaces.IAssetTypeDataServices _assetTypeDataServices;
        private readonly ILogger<SystemConfigurationServices> _logger;


        public SystemConfigurationServices
        (Prireto.Evnolia.DataAccess.Interfaces.ISystemConfigurationDataServices dataServices,
            Prireto.Evnolia.DataAccess.Interfaces.IAssetTypeDataServices assetTypeDataServices,
            ILoggerFactory loggerFactory)
        {
            _systemConfigurationDataServices = dataServices;
            _assetTypeDataServices = assetTypeDataServices;
            _logger = loggerFactory.CreateLogger<SystemConfigurationServices>();
        }

        public async Task<Response<System.Collections.Generic.IList<SystemConfiguration>>> LoadSystemConfigurationsAsync()
        {
            var response = await _systemConfigurationDataServices.LoadSystemConfigurationsAsync();
            if (!response.IsSuccess) return Response<System.Collections.Generic.IList<SystemConfiguration>>.Error(response.Message, "LoadSystemConfigurationsAsync");

            var builder = new Services.AppCode.SystemConfigurationBuilder(response.Value);
            var returnVal = builder.Build();

            return Response<System.Collections.Generic.IList<SystemConfiguration>>.Success(returnVal);
        }

        public async Task<Response<Prireto.Evnolia.Domain.Asset.SystemConfigurationTable>> LoadSystemConfigurationsTableAsync()
        {
            // The data service's response, including a failure, is returned as is, with no builder
            // step.
            return await _systemConfigurationDataServices.LoadSystemConfigurationsTableAsync();
        }

        public async Task<Response<SystemConfiguration>> GetSystemConfigurationByVehicleIdAsync(string vehicleId)
        {
            var response = await _systemConfigurationDataServices.FilterSystemConfigurationsByVehicleIdAsync(vehicleId);
            if (!response.IsSuccess) return Response<SystemConfiguration>.Error(response.Message, "GetSystemConfigurationByVehicleIdAsync");

            var builder = new Services.AppCode.SystemConfigurationBuilder(response.Value);
            // Only the first built configuration is kept. When the filter finds nothing, the
            // result is still a success holding an empty SystemConfiguration, so IsSuccess alone
            // does not show whether the vehicle had rows.
            var retVal = builder.Build().FirstOrDefault();

            return Response<SystemConfiguration>.Success(retVal ?? new SystemConfiguration());
        }

        public async Task<Response<SystemConfiguration>> GetSystemConfigurationByUnregisteredVehicleIdAsync(string vehicleId)
        {
            var responseAssetTypes = await _assetTypeDataServices.LoadAssetTypesAsync();
            if (!responseAssetTypes.IsSuccess)
                return Response<SystemConfiguration>.Error(responseAssetTypes.Message, "GetSystemConfigurationByUnregisteredVehicleIdAsync");

            // Null means no asset type matched this vehicle, which sends the lookup to the CSV
            // file.
            var configId = GetConfigId(responseAssetTypes.Value, vehicleId);
            if (configId == null)
            {
                var systemConfigFromFileResp = GetConfigFromFile(vehicleId);
                if (systemConfigFromFileResp.IsSuccess)
                    return Response<SystemConfiguration>.Success(systemConfigFromFileResp.Value);

                // The file lookup's own message, such as a missing file or an unknown vehicle, is
                // passed on.
                return Response<SystemConfiguration>.Error(systemConfigFromFileResp.Message, "GetSystemConfigurationByUnregisteredVehicleIdAsync");
            }
            // All rows are loaded and then filtered in memory by the matched config id before
            // building.
            var response = await _systemConfigurationDataServices.LoadSystemConfigurationsAsync();
            if (!response.IsSuccess) return Response<SystemConfiguration>.Error(response.Message, "GetSystemConfigurationByUnregisteredVehicleIdAsync");

            var systemConfigurations = response.Value.Where(x => x.ConfigId == configId.Value).ToList();
            var builder = new Services.AppCode.SystemConfigurationBuilder(systemConfigurations);
            var retVal = builder.Build().FirstOrDefault();

            return Response<SystemConfiguration>.Success(retVal ?? new SystemConfiguration());
        }

        public async Task<Response<System.Collections.Generic.IList<Prireto.Common.Core.DropdownResponse>>> LoadConfigIdDropdownItemsAsync()
        {
            var response = await _systemConfigurationDataServices.LoadSystemConfigurationsAsync();
            if (!response.IsSuccess) return Response<System.Collections.Generic.IList<Prireto.Common.Core.DropdownResponse>>.Error(response.Message, "LoadConfigIdDropdownItemsAsync");
            // GroupBy followed by First keeps the first row seen for each ConfigId. Rows with
            // ConfigId 1, 1, 2 give two dropdown items, in order of first appearance.
            var dtos = response.Value.GroupBy(x => x.ConfigId).Select(x => x.First());

            var retVal = dtos.Select(dto => dto.ToDropdownResponse()).ToList();

            return Response<System.Collections.Generic.IList<Prireto.Common.Core.DropdownResponse>>.Success(retVal);
        }


        /// <summary>
        /// Asset types are walked in list order and the first match wins. A type with empty
        /// FleetIds is skipped even when it has a number range. When both MinVehicleNo and
        /// MaxVehicleNo are set, only the range decides and the fleet list is ignored: a range of
        /// 100 to 199 matches vehicle "150". Otherwise the vehicle id is compared as text against
        /// the trimmed comma-separated ids, so "A1, B2" matches "B2".
        /// </summary>
        private static int? GetConfigId(System.Collections.Generic.IList<Prireto.Evnolia.DataAccess.Domain.Asset.AssetTypeDto> assetTypes, string vehicleId)
        {
            foreach (var assetType in assetTypes)
            {
                if (string.IsNullOrEmpty(assetType.FleetIds)) continue;

                if (assetType is { MinVehicleNo: not null, MaxVehicleNo: not null })
                {
                    var vehicleNo = vehicleId.ToInteger();
                    if (!vehicleNo.IsBetween(assetType.MinVehicleNo.Value, assetType.MaxVehicleNo.Value))
                        continue;
                    return assetType.ConfigId;
                }

                var fleetIds = assetType.FleetIds.SplitAndTrimByDelimiter(",");
                if (fleetIds.Contains(vehicleId.ToString())) return assetType.ConfigId;
            }
            return null;
        }
        /// <summary>
        /// Reads bus_config.csv from the Application:WorkingDirectory setting. The trailing
        /// delimiter is added first so that plain concatenation forms a valid path. The first row
        /// whose VehicleId equals the given id exactly is used; a missing file or a missing row
        /// returns an Error.
        /// </summary>
        private static Prireto.Common.Core.Response<SystemConfiguration> GetConfigFromFile(string vehicleId)
        {
            var directory = Prireto.Common.Core.Configuration.ConfigurationHelper.GetStringValue("Application", "WorkingDirectory");
            directory = Prireto.Common.Core.Utils.FileHelper.EnsureTrailingDelimiter(directory);
            var file = $"{directory}bus_config.csv";
            if (!System.IO.File.Exists(file))
                return Prireto.Common.Core.Response<SystemConfiguration>.Error($"Source file {file} not found", "GetConfigFromFile");

            var vehicleConfigs = Prireto.Common.Core.Utils.MTCsvHelper.ReadWithMap<Domain.VehicleConfig, Domain.Mapping.VehicleConfigMap>(file);
            var vehicleConfig = vehicleConfigs.FirstOrDefault(x => x.VehicleId == vehicleId);
            if (vehicleConfig == null)
                return Prireto.Common.Core.Response<SystemConfiguration>.Error($"Vehicle ID {vehicleId} can't be found in source file", "GetConfigFromFile");

            // Id is the vehicle id read as an integer. The file's monitor count fills both
            // NumOf29InchMonitor and NumOfDems.
            var systemConfiguration = new SystemConfiguration()
            {
                Id = vehicleId.ToInteger(),
                NumOf29InchMonitor = vehicleConfig.NumOfMonitor,
                NumOfDems = vehicleConfig.NumOfMonitor,
                NumOfCameras = vehicleConfig.NumOfCam,
                NumOfDashCameras = vehicleConfig.NumOfDashCam,
            };
            return Prireto.Common.Core.Response<SystemConfiguration>.Success(systemConfiguration);
        }
    }
}
