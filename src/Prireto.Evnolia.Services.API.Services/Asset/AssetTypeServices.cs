/*
 * Converts asset types between the data-access layer and the service layer, wrapping each
 * data-service call in a Response that carries either the mapped objects or the data layer's error
 * message together with the name of the calling operation. Every operation comes in a synchronous
 * and an asynchronous form that take the same steps. Reads turn each returned record into a new
 * AssetType through UpdateFrom. Creates and updates first load the asset enumerations, build an
 * AssetType from the incoming model and those enumerations, send it to the data service as a DTO,
 * then map the stored record back. Deletes hand the data-layer response straight through.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Prireto.Common.Core;
using Prireto.Evnolia.Domain.Enumerations;
using Prireto.Evnolia.Services.API.Domain.Asset;
using Prireto.Evnolia.DataAccess.Domain.Asset;
using Prireto.Evnolia.DataAccess.Interfaces;
using Prireto.Evnolia.Services.API.Interfaces;
using Prireto.Evnolia.Services.API.Services.Extensions;
using Microsoft.Extensions.Logging;

namespace Prireto.Evnolia.Services.API.Services.Asset
{
    public class AssetTypeServices : IAssetTypeServices
    {
        private IAssetTypeDataServices assetTypeDataServices;
        private IAssetEnumDataServices assetEnumDataServices;
        private readonly ILogger<AssetTypeServices> _logger;

        public AssetTypeServices(IAssetTypeDataServices assetTypeDataServices, IAssetEnumDataServices assetEnumDataServices, ILoggerFactory loggerFactory)
        {
            this.assetTypeDataServices = assetTypeDataServices;
            this.assetEnumDataServices = assetEnumDataServices;
            this._logger = loggerFactory.CreateLogger<AssetTypeServices>();
        }

        public Response<IList<AssetType>> LoadAssetTypes()
        {
            var result = new List<AssetType>();

            var response = this.assetTypeDataServices.LoadAssetTypes();
            // On failure the data layer's message is passed on and nothing is mapped; the second
            // argument names this operation for the caller.
            if (!response.IsSuccess)
            {
                return Response<IList<AssetType>>.Error(response.Message, "LoadAssetTypes");
            }

            // Each data record becomes a fresh AssetType, so an empty result from the data layer
            // gives a successful empty list, not an error.
            foreach (var item in response.Value)
            {
                var assetType = new AssetType();
                assetType.UpdateFrom(item);
                result.Add(assetType);
            }

            // Success carries an empty message; only error responses carry text.
            return Response<IList<AssetType>>.Success(result, string.Empty, "LoadAssetTypes");

        }

        public async Task<Response<IList<AssetType>>> LoadAssetTypesAsync()
        {
            var result = new List<AssetType>();

            // Same steps as LoadAssetTypes, awaiting the data layer instead of blocking on it.
            var response = await this.assetTypeDataServices.LoadAssetTypesAsync();
            if (!response.IsSuccess)
            {
                return Response<IList<AssetType>>.Error(response.Message, "LoadAssetTypesAsync");
            }

            foreach (var item in response.Value)
            {
                var assetType = new AssetType();
                assetType.UpdateFrom(item);
                result.Add(assetType);
            }

            return Response<IList<AssetType>>.Success(result, string.Empty, "LoadAssetTypesAsync");

        }

        public Response<IList<AssetType>> LoadAssetTypesByClass(AssetClass assetClass)
        {
            var result = new List<AssetType>();

            // The filter compares the stored Class text against the enum member's name, ignoring
            // case, so records match by the member's name and not its numeric value; a record
            // whose Class reads in upper case still matches.
            var response = this.assetTypeDataServices.LoadAssetTypesByCriteria(x => x.Class.Equals(assetClass.ToString(), StringComparison.InvariantCultureIgnoreCase));
            if (!response.IsSuccess)
            {
                return Response<IList<AssetType>>.Error(response.Message, "LoadAssetTypesByClass");
            }

            foreach (var item in response.Value)
            {
                var assetType = new AssetType();
                assetType.UpdateFrom(item);
                result.Add(assetType);
            }

            return Response<IList<AssetType>>.Success(result, string.Empty, "LoadAssetTypesByClass");
        }

        public async Task<Response<IList<AssetType>>> LoadAssetTypesByClassAsync(AssetClass assetClass)
        {
            var result = new List<AssetType>();

            // Same name-based, case-insensitive class filter as the synchronous version.
            var response = await this.assetTypeDataServices.LoadAssetTypesByCriteriaAsync(x => x.Class.Equals(assetClass.ToString(), StringComparison.InvariantCultureIgnoreCase));
            if (!response.IsSuccess)
            {
                return Response<IList<AssetType>>.Error(response.Message, "LoadAssetTypesByClassAsync");
            }

            foreach (var item in response.Value)
            {
                var assetType = new AssetType();
                assetType.UpdateFrom(item);
                result.Add(assetType);
            }

            return Response<IList<AssetType>>.Success(result, string.Empty, "LoadAssetTypesByClassAsync");
        }

        public Response<AssetType> GetAssetTypeByVehicleId(int id)
        {
            // The id goes straight to the data layer's lookup by asset type id; no other lookup
            // happens here.
            var response = this.assetTypeDataServices.GetAssetTypeById(id);
            if (!response.IsSuccess)
            {
                return Response<AssetType>.Error(response.Message, "GetAssetTypeByVehicleId");
            }

            var assetType = new AssetType();
            // Only reached on success, so the mapping assumes the data layer returned a record.
            assetType.UpdateFrom(response.Value);


            return Response<AssetType>.Success(assetType, string.Empty, "GetAssetTypeByVehicleId");
        }

        public async Task<Response<AssetType>> GetAssetTypeByVehicleIdAsync(int id)
        {
            // Asynchronous counterpart of GetAssetTypeByVehicleId with the same error handling.
            var response = await this.assetTypeDataServices.GetAssetTypeByIdAsync(id);
            if (!response.IsSuccess)
            {
                return Response<AssetType>.Error(response.Message, "GetAssetTypeByVehicleIdAsync");
            }

            var assetType = new AssetType();
            assetType.UpdateFrom(response.Value);

            return Response<AssetType>.Success(assetType, string.Empty, "GetAssetTypeByVehicleIdAsync");

        }

        public Response<AssetType> CreateAssetType(AssetTypeModel model, AssetClass assetClass)
        {
            // The enumerations are loaded before anything else because UpdateFrom needs them to
            // build the AssetType; if they fail to load, nothing is written.
            var assetEnumResponse = this.assetEnumDataServices.LoadAssetEnums();
            if (!assetEnumResponse.IsSuccess)
            {
                return Response<AssetType>.Error(assetEnumResponse.Message, "CreateAssetType");
            }

            var assetType  = new AssetType();
            // Builds the new type from the caller's model, the loaded enumerations and the
            // requested class.
            assetType.UpdateFrom(model, assetEnumResponse.Value, assetClass);

            // The data service works on DTOs, so the service object is converted before it is
            // stored.
            var response = this.assetTypeDataServices.CreateAssetType(assetType.ToAssetDto());
            if (!response.IsSuccess)
            {
                return Response<AssetType>.Error(response.Message, "CreateAssetType");
            }

            // The result is mapped from the record the data layer returns rather than from the one
            // sent, so any fields filled in by the store appear in what the caller receives.
            var result = new AssetType();
            result.UpdateFrom(response.Value);

            return Response<AssetType>.Success(result, string.Empty, "CreateAssetType");
        }

        public async Task<Response<AssetType>> CreateAssetTypeAsync(AssetTypeModel model, AssetClass assetClass)
        {
            // Asynchronous counterpart of CreateAssetType: enumerations first, then create, then
            // map back.
            var assetEnumResponse = await this.assetEnumDataServices.LoadAssetEnumsAsync();
            if (!assetEnumResponse.IsSuccess)
            {
                return Response<AssetType>.Error(assetEnumResponse.Message, "CreateAssetTypeAsync");
            }

            var assetType = new AssetType();
            assetType.UpdateFrom(model, assetEnumResponse.Value, assetClass);

            var response = await this.assetTypeDataServices.CreateAssetTypeAsync(assetType.ToAssetDto());
            if (!response.IsSuccess)
            {
                return Response<AssetType>.Error(response.Message, "CreateAssetTypeAsync");
            }

            var result = new AssetType();
            result.UpdateFrom(response.Value);

            return Response<AssetType>.Success(result, string.Empty, "CreateAssetTypeAsync");
        }

        public Response<AssetType> UpdateAssetType(int id, AssetTypeModel model)
        {
            // As with creation, the enumerations must load before the model can be mapped; a
            // failure here stops the update before the store is touched.
            var assetEnumResponse = this.assetEnumDataServices.LoadAssetEnums();
            if (!assetEnumResponse.IsSuccess)
            {
                return Response<AssetType>.Error(assetEnumResponse.Message, "UpdateAssetType");
            }

            var assetType = new AssetType();
            // The id is passed into UpdateFrom so the DTO targets the existing record; unlike
            // creation, no class is supplied here.
            assetType.UpdateFrom(model, id, assetEnumResponse.Value);

            var response = this.assetTypeDataServices.UpdateAssetType(assetType.ToAssetDto());
            if (!response.IsSuccess)
            {
                return Response<AssetType>.Error(response.Message, "UpdateAssetType");
            }

            var result = new AssetType();
            // The caller receives the record as the data layer returned it after the update.
            result.UpdateFrom(response.Value);

            return Response<AssetType>.Success(result, string.Empty, "UpdateAssetType");
        }

        public async Task<Response<AssetType>> UpdateAssetTypeAsync(int id, AssetTypeModel model)
        {
            // Asynchronous counterpart of UpdateAssetType with the same order of steps.
            var assetEnumResponse = await this.assetEnumDataServices.LoadAssetEnumsAsync();
            if (!assetEnumResponse.IsSuccess)
            {
                return Response<AssetType>.Error(assetEnumResponse.Message, "UpdateAssetTypeAsync");
            }

            var assetType = new AssetType();
            assetType.UpdateFrom(model, id, assetEnumResponse.Value);

            var response = await this.assetTypeDataServices.UpdateAssetTypeAsync(assetType.ToAssetDto());
            if (!response.IsSuccess)
            {
                return Response<AssetType>.Error(response.Message, "UpdateAssetTypeAsync");
            }

            var result = new AssetType();
            result.UpdateFrom(response.Value);

            return Response<AssetType>.Success(result, string.Empty, "UpdateAssetTypeAsync");
        }

        public Response<bool> DeleteAssetType(int id)
        {
            // The data layer's Response is returned as is, keeping its own message and operation
            // name.
            return this.assetTypeDataServices.DeleteAssetType(id);
        }

        public async Task<Response<bool>> DeleteAssetTypeAsync(int id)
        {
            // Awaits and passes through the data layer's asynchronous delete response unchanged.
            return await this.assetTypeDataServices.DeleteAssetTypeAsync(id);
        }


    }
}
