/*
 * Manages media properties: it creates, reads, updates and deletes them through the media property
 * data service and lists the allowed property categories. Writes first run ValidateModel, which
 * asks the media service for each referenced icon and image media id and stops at the first lookup
 * that fails. Only after that is the DTO converted with ToEntity and sent on. Results come back
 * through ToDto, which adds icon, image and thumbnail URLs built from the media settings. Failures
 * are returned as error responses carrying the inner message and the name of the method in this
 * class.
 */
using Prireto.Common.Core;
using Prireto.Common.DataAccess.Domain;
using Prireto.Evnolia.DataAccess.Interfaces;
using Prireto.Evnolia.DataAccess.PostgreSQL.Interfaces;
using Prireto.Evnolia.Domain.Enumerations;
using Prireto.Evnolia.Domain.Public;
using Prireto.Evnolia.Services.API.Interfaces;

namespace Prireto.Evnolia.Services.API.Services
{
    public class MediaPropertyServices : IMediaPropertyServices
    {
        private readonly IMediaPropertyDataServices _mediaPropertyDataServices;
        private readonly IMediaServices _mediaServices;
        private readonly IMediaSettingsProvider _mediaSettingsProvider;
        private readonly IEvnoliaPublicDataContextFactory _dataContextFactory;

        public MediaPropertyServices(IMediaPropertyDataServices mediaPropertyDataServices, IMediaServices mediaServices, IMediaSettingsProvider mediaSettingsProvider, IEvnoliaPublicDataContextFactory dataContextFactory)
        {
            _mediaServices = mediaServices;
            _mediaPropertyDataServices = mediaPropertyDataServices;
            _mediaSettingsProvider = mediaSettingsProvider;
            _dataContextFactory = dataContextFactory;
        }

        /// <summary>
        /// Pairs the name of each MediaPropertyType value with a fixed display label.
        /// </summary>
        public IList<KeyValuePair<string, string>> GetMediaPropertyTypes()
        {
            var mediaPropertyTypes = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>($"{MediaPropertyType.Facilities}", "Facilities"),
                new KeyValuePair<string, string>($"{MediaPropertyType.Location}", "Location"),
                new KeyValuePair<string, string>($"{MediaPropertyType.Services}", "Services"),
                new KeyValuePair<string, string>($"{MediaPropertyType.Accessibility}", "Accessibility"),
                new KeyValuePair<string, string>($"{MediaPropertyType.Safety}", "Safety"),
                new KeyValuePair<string, string>($"{MediaPropertyType.Amenities}", "Amenities"),
                new KeyValuePair<string, string>($"{MediaPropertyType.Operational}", "Operational"),
                new KeyValuePair<string, string>($"{MediaPropertyType.Restrictions}", "Restrictions"),
                new KeyValuePair<string, string>($"{MediaPropertyType.Others}", "Others")
            };

            // Sorting on the Boolean puts false before true, so "Others" always comes last. The
            // rest are alphabetical, giving Accessibility, Amenities, Facilities, Location,
            // Operational, Restrictions, Safety, Services, Others.
            return mediaPropertyTypes.
                OrderBy(x => x.Value == "Others").
                ThenBy(x => x.Value).
                ToList();
        }
        /// <summary>
        /// Unlike UpdateAsync and UpdateWithMappingAsync, this method does not wrap the data
        /// service call in a try block, so its exceptions reach the caller.
        /// </summary>
        public async Task<Response<MediaPropertyDto>> AddAsync(MediaPropertyDto model)
        {
            // Validation must pass before anything is written. An unknown icon or image media id
            // returns the media service's message, and nothing is stored.
            var validateResponse = await ValidateModel(model);

            if (!validateResponse.IsSuccess)
            {
                return Response<MediaPropertyDto>.Error(validateResponse.Message, nameof(AddAsync));
            }

            var response = await _mediaPropertyDataServices.AddAsync(ToEntity(model));

            if (response.IsSuccess)
            {
                return Response<MediaPropertyDto>.Success(ToDto(response.Value), String.Empty, nameof(AddAsync));
            }

            return Response<MediaPropertyDto>.Error(response.Message, nameof(AddAsync));
        }

        public async Task<Response<MediaPropertyDto>> GetByIdAsync(long id)
        {
            Response<MediaProperty> response = await _mediaPropertyDataServices.GetByIdAsync(id);

            if (response.IsSuccess)
            {
                return Response<MediaPropertyDto>.Success(ToDto(response.Value), String.Empty, nameof(GetByIdAsync));
            }

            return Response<MediaPropertyDto>.Error(response.Message, nameof(GetByIdAsync));
        }

        /// <summary>
        /// The data service's response is passed through unchanged.
        /// </summary>
        public async Task<Response<bool>> DeleteAsync(long id)
        {
            var response = await _mediaPropertyDataServices.DeleteAsync(id);
            return response;
        }

        public async Task<Response<IList<MediaPropertyDto>>> GetAllAsync()
        {
            Response<IList<MediaProperty>> response = await _mediaPropertyDataServices.GetAllAsync();

            if (response.IsSuccess)
            {
                var values = response.Value.Select(m => ToDto(m)).ToList();
                return Response<IList<MediaPropertyDto>>.Success(values, String.Empty, nameof(GetAllAsync));
            }

            return Response<IList<MediaPropertyDto>>.Error(response.Message, nameof(GetAllAsync));
        }

        public async Task<Response<MediaPropertyDto>> UpdateAsync(long id, MediaPropertyDto model)
        {
            var validateResponse = await ValidateModel(model);

            if (!validateResponse.IsSuccess)
            {
                return Response<MediaPropertyDto>.Error(validateResponse.Message, nameof(UpdateAsync));
            }

            // Only the data service call and the conversion of its result are guarded. Exceptions
            // there become an error response carrying the exception message, while validation
            // above stays outside the try block.
            try
            {
                Response<MediaProperty> response = await _mediaPropertyDataServices.UpdateAsync(id, ToEntity(model));

                if (response.IsSuccess)
                {
                    return Response<MediaPropertyDto>.Success(ToDto(response.Value), String.Empty, nameof(UpdateAsync));
                }

                return Response<MediaPropertyDto>.Error(response.Message, nameof(UpdateAsync));
            }
            catch (Exception ex)
            {
                return Response<MediaPropertyDto>.Error(ex.Message, nameof(UpdateAsync));
            }
        }

        /// <summary>
        /// This follows the same flow as UpdateAsync. isRemoveMapping is only passed on, so the
        /// data service decides its effect on related mappings.
        /// </summary>
        public async Task<Response<MediaPropertyDto>> UpdateWithMappingAsync(long id, MediaPropertyDto model, bool isRemoveMapping)
        {
            var validateResponse = await ValidateModel(model);

            if (!validateResponse.IsSuccess)
            {
                return Response<MediaPropertyDto>.Error(validateResponse.Message, nameof(UpdateWithMappingAsync));
            }

            try
            {
                Response<MediaProperty> response = await _mediaPropertyDataServices.UpdateWithMappingAsync(id, ToEntity(model), isRemoveMapping);

                if (response.IsSuccess)
                {
                    return Response<MediaPropertyDto>.Success(ToDto(response.Value), String.Empty, nameof(UpdateWithMappingAsync));
                }

                return Response<MediaPropertyDto>.Error(response.Message, nameof(UpdateWithMappingAsync));
            }
            catch (Exception ex)
            {
                return Response<MediaPropertyDto>.Error(ex.Message, nameof(UpdateWithMappingAsync));
            }
        }

        /// <summary>
        /// Absent ids are skipped, so a model with neither media id always passes. The icon is
        /// checked before the image, so if both ids are unknown only the icon's error is returned.
        /// </summary>
        public async Task<Response<bool>> ValidateModel(MediaPropertyDto model)
        {
            if (model.IconMediaId.HasValue)
            {
                Response<MediaDto> response = await _mediaServices.GetByIdAsync(model.IconMediaId.Value);
                if (!response.IsSuccess)
                {
                    return Response<bool>.Error(response.Message, nameof(ValidateModel));
                }
            }

            if (model.ImageMediaId.HasValue)
            {
                Response<MediaDto> response = await _mediaServices.GetByIdAsync(model.ImageMediaId.Value);
                if (!response.IsSuccess)
                {
                    return Response<bool>.Error(response.Message, nameof(ValidateModel));
                }
            }

            return Response<bool>.Success(true, String.Empty, nameof(ValidateModel));
        }

        /// <summary>
        /// Copies only the editable fields and the media ids. The media objects themselves are not
        /// set, so no URL is ever taken from a DTO.
        /// </summary>
        private MediaProperty ToEntity(MediaPropertyDto model) =>
            new MediaProperty
            {
                Id = model.Id,
                Category = model.Category,
                Name = model.Name,
                Description = model.Description,
                IconMediaId = model.IconMediaId,
                ImageMediaId = model.ImageMediaId,
                Latitude =  model.Latitude,
                Longitude = model.Longitude,
                IsActive = model.IsActive,
            };

        /// <summary>
        /// A URL is empty when the matching media id is null; otherwise it is FileBaseUrl +
        /// ExposePath + the media value. A thumbnail prefixes the value with "thumbnail_" and
        /// changes its extension to .jpg, so "pic.png" gives "thumbnail_pic.jpg". The check is on
        /// the id, not on the loaded media. If an id is set but IconMedia is not loaded, the URL
        /// ends at ExposePath and the thumbnail URL ends at "thumbnail_".
        /// </summary>
        private MediaPropertyDto ToDto(MediaProperty model) =>
            new MediaPropertyDto
            {
                Id = model.Id,
                Category = model.Category,
                Name = model.Name,
                Description = model.Description,
                IconMediaId = model.IconMediaId,
                IconUrl = model.IconMediaId == null ? string.Empty :  _mediaSettingsProvider.Get().FileBaseUrl + _mediaSettingsProvider.Get().ExposePath + model.IconMedia?.Value,
                IconThumbnailUrl = model.IconMediaId == null ? string.Empty : _mediaSettingsProvider.Get().FileBaseUrl + _mediaSettingsProvider.Get().ExposePath + "thumbnail_" + Path.ChangeExtension(model.IconMedia?.Value, ".jpg"),
                ImageMediaId = model.ImageMediaId,
                ImageUrl = model.ImageMediaId == null ? string.Empty :  _mediaSettingsProvider.Get().FileBaseUrl + _mediaSettingsProvider.Get().ExposePath + model.ImageMedia?.Value,
                ImageThumbnailUrl = model.ImageMediaId == null ? string.Empty :  _mediaSettingsProvider.Get().FileBaseUrl + _mediaSettingsProvider.Get().ExposePath + "thumbnail_" + Path.ChangeExtension(model.ImageMedia?.Value, ".jpg"),
                Latitude = model.Latitude,
                Longitude = model.Longitude,
                IsActive = model.IsActive
            };
    }
}
