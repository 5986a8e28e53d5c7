/*
 * Maps between media object mapping DTOs and entities and passes each call to the mapping data
 * service. It turns the data service's Response results into DTO responses that carry the calling
 * method's name. Reads convert each entity with ToDto, which builds full icon, image and thumbnail
 * URLs from the media settings. Writes convert with ToEntity, which fills in defaults for a
 * missing sequence or visibility. LoadMediaDataAsync reuses GetAllAsync and flattens each DTO into
 * a MediaDataProperty keyed by entity id. When a call fails, only the inner response's message is
 * kept.
 */
using Prireto.Common.Core;
using Prireto.Common.DataAccess.Domain;
using Prireto.Evnolia.DataAccess.Interfaces;
using Prireto.Evnolia.Domain.Public;
using Prireto.Evnolia.Services.API.Domain;
using Prireto.Evnolia.Services.API.Interfaces;
using System.IO;

namespace Prireto.Evnolia.Services.API.Services
{
    public class MediaObjectMappingServices : IMediaObjectMappingServices
    {
        private readonly IMediaObjectMappingDataServices _dataService;
        private readonly IMediaSettingsProvider _settingsProvider;

        public MediaObjectMappingServices(IMediaObjectMappingDataServices dataService, IMediaSettingsProvider mediaSettingsProvider)
        {
            _dataService = dataService;
            _settingsProvider = mediaSettingsProvider;
        }

        /// <summary>
        /// The data service's response is returned unchanged, so its message and method name reach
        /// the caller as they are.
        /// </summary>
        public async Task<Response<bool>> UpdateAsync(string id, List<MediaObjectMappingDto> model)
        {
            var response = await _dataService.UpdateAsync(id, model.Select(x => ToEntity(x)).ToList());
            return response;
        }
        public async Task<Response<bool>> DeleteAsync(int id)
        {
            var response = await _dataService.DeleteAsync(id);
            return response;
        }

        /// <summary>
        /// Called without an argument, this requests only mappings of entity type "Stop". An
        /// exception from the data service or from ToDto is not caught here.
        /// </summary>
        public async Task<Response<IList<MediaObjectMappingDto>>> GetAllAsync(string entityType = "Stop")
        {
            Response<IList<MediaObjectMapping>> response = await _dataService.GetAllAsync(entityType);

            if (response.IsSuccess)
            {
                var values = response.Value.Select(m => ToDto(m)).ToList();
                return Response<IList<MediaObjectMappingDto>>.Success(values, String.Empty, nameof(GetAllAsync));
            }

            return Response<IList<MediaObjectMappingDto>>.Error(response.Message, nameof(GetAllAsync));
        }

        /// <summary>
        /// This does the same conversion as GetAllAsync, narrowed to one entity id and type, which
        /// have no defaults here.
        /// </summary>
        public async Task<Response<IList<MediaObjectMappingDto>>> GetByEntityId(string entityId, string entityType)
        {
            Response<IList<MediaObjectMapping>> response = await _dataService.GetByEntityIdAsync(entityId, entityType);

            if (response.IsSuccess)
            {
                var values = response.Value.Select(m => ToDto(m)).ToList();
                return Response<IList<MediaObjectMappingDto>>.Success(values, String.Empty, nameof(GetByEntityId));
            }

            return Response<IList<MediaObjectMappingDto>>.Error(response.Message, nameof(GetByEntityId));
        }

        
        /// <summary>
        /// Builds on GetAllAsync, so the same entity type filter and URL building apply. The try
        /// block turns any exception thrown there, including during DTO conversion, into an error
        /// response that holds only the exception message.
        /// </summary>
        public async Task<Response<List<MediaDataProperty>>> LoadMediaDataAsync(string entityType)
        {
            try
            {
                Response<IList<MediaObjectMappingDto>> response = await GetAllAsync(entityType);

                if (response.IsSuccess)
                {
                    // Each mapping becomes one record, so an entity with several mapped properties
                    // appears several times under the same Key.
                    var values = response.Value.Select(x => new MediaDataProperty
                    {
                        Key = x.EntityId,
                        PropertyId = x.MediaPropertyId,
                        PropertyType = x.MediaPropertyType,
                        PropertyName = x.MediaPropertyName,
                        PropertyDescription = x.MediaPropertyDescription,
                        IconUrl = x.IconUrl,
                        IconThumbnailUrl = x.IconThumbnailUrl,
                        ImageUrl = x.ImageUrl,
                        ImageThumbnailUrl = x.ImageThumbnailUrl
                    }).ToList();
                    return Response<List<MediaDataProperty>>.Success(values.ToList(), String.Empty, nameof(LoadMediaDataAsync));
                }

                return Response<List<MediaDataProperty>>.Error(response.Message, nameof(LoadMediaDataAsync));
            }
            catch(Exception ex)
            {
                return Response<List<MediaDataProperty>>.Error(ex.Message, nameof(LoadMediaDataAsync));
            }
        }

        /// <summary>
        /// A null Sequence becomes 0 and a null IsVisible becomes true, so a mapping sent without
        /// these fields is stored with sequence 0 and marked visible.
        /// </summary>
        private MediaObjectMapping ToEntity(MediaObjectMappingDto model) =>
            new MediaObjectMapping
            {
                Id = model.Id,
                EntityType = model.EntityType,
                EntityId = model.EntityId,
                MediaPropertyId = model.MediaPropertyId,
                Sequence = model.Sequence.GetValueOrDefault(),
                IsVisible = model.IsVisible.GetValueOrDefault(true)
            };

        /// <summary>
        /// Each URL is FileBaseUrl, then ExposePath, then the stored media value, and it stays
        /// empty when that value is null or empty. A thumbnail uses the same base, prefixes the
        /// value with "thumbnail_" and changes its extension to .jpg, so the value "pic.png" gives
        /// FileBaseUrl + ExposePath + "thumbnail_pic.jpg". Missing coordinates become empty
        /// strings.
        /// </summary>
        private MediaObjectMappingDto ToDto(MediaObjectMapping m) =>
            new MediaObjectMappingDto
            {
                Id = m.Id,
                EntityType = m.EntityType,
                EntityId = m.EntityId,
                MediaPropertyId = m.MediaPropertyId,
                MediaPropertyType = m.MediaProperty.Category,
                MediaPropertyName = m.MediaProperty.Name,
                MediaPropertyDescription = m.MediaProperty.Description,
                IconUrl = !string.IsNullOrEmpty(m.MediaProperty?.IconMedia?.Value) ? _settingsProvider.Get().FileBaseUrl + _settingsProvider.Get().ExposePath + m.MediaProperty?.IconMedia?.Value : string.Empty,
                ImageUrl = !string.IsNullOrEmpty(m.MediaProperty?.ImageMedia?.Value) ? _settingsProvider.Get().FileBaseUrl + _settingsProvider.Get().ExposePath + m.MediaProperty?.ImageMedia?.Value : string.Empty,
                IconThumbnailUrl = !string.IsNullOrEmpty(m.MediaProperty?.IconMedia?.Value) ? _settingsProvider.Get().FileBaseUrl + _settingsProvider.Get().ExposePath + "thumbnail_" + System.IO.Path.ChangeExtension(m.MediaProperty?.IconMedia?.Value, ".jpg") : string.Empty,
                ImageThumbnailUrl = !string.IsNullOrEmpty(m.MediaProperty?.ImageMedia?.Value) ? _settingsProvider.Get().FileBaseUrl + _settingsProvider.Get().ExposePath + "thumbnail_" + System.IO.Path.ChangeExtension(m.MediaProperty?.ImageMedia?.Value, ".jpg") : string.Empty,
                Longitude = m.MediaProperty.Longitude ?? string.Empty,
                Latitude = m.MediaProperty.Latitude ?? string.Empty,
                Sequence = m.Sequence,
                IsVisible = m.IsVisible,
            };

        /// <summary>
        /// The whole list goes to the data service in one call. On success the result list is
        /// rewrapped under this method's name; on failure only the message is kept.
        /// </summary>
        public async Task<Response<List<BulkUploadStopUpdateResult>>> ProcessAndUpdateStopsWithTransaction(List<BulkUploadStopExcelData> data)
        {
            Response<List<BulkUploadStopUpdateResult>> response = await _dataService.ProcessAndUpdateStopsWithTransaction(data);

            if (response.IsSuccess)
            {               
                return Response<List<BulkUploadStopUpdateResult>>.Success(response.Value, String.Empty, nameof(ProcessAndUpdateStopsWithTransaction));
            }

            return Response<List<BulkUploadStopUpdateResult>>.Error(response.Message, nameof(ProcessAndUpdateStopsWithTransaction));
        }
    }
}
