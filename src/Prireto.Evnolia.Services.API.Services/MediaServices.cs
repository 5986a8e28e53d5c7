/*
 * Exposes media records to the API layer by mapping between MediaDto and the Media entity around
 * calls to IMediaDataServices. Each data-service result is checked for IsSuccess. On success the
 * returned entity is mapped back to a DTO whose Value and Thumbnail are turned into URLs built
 * from the media settings. On failure only the message is carried into an Error response tagged
 * with the calling method's name. Deletion is passed straight through.
 */
using Prireto.Common.Core;
using Prireto.Common.DataAccess.Domain;
using Prireto.Evnolia.DataAccess.Interfaces;
using Prireto.Evnolia.Domain.Enumerations;
using Prireto.Evnolia.Domain.Public;
using Prireto.Evnolia.Services.API.Interfaces;
using System.IO;

namespace Prireto.Evnolia.Services.API.Services
{
    public class MediaServices : IMediaServices
    {
        private readonly IMediaDataServices _dataService;
        private readonly IMediaSettingsProvider _mediaSettingsProvider;

        public MediaServices(IMediaDataServices mediaDataServices, IMediaSettingsProvider mediaSettingsProvider)
        {
            _dataService = mediaDataServices;
            _mediaSettingsProvider = mediaSettingsProvider;
        }

        /// <summary>
        /// Pairs each MediaType name, as produced by ToString, with a display label; Picture is
        /// shown as Image rather than by its enum name.
        /// </summary>
        public IList<KeyValuePair<string, string>> GetMediaTypes()
        {
            return new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>(MediaType.Icon.ToString(), "Icon"),
                new KeyValuePair<string, string>(MediaType.Picture.ToString(), "Image"),
                new KeyValuePair<string, string>(MediaType.Video.ToString(), "Video")
            };
        }

        public async Task<Response<MediaDto>> AddAsync(MediaDto model)
        {
            // The record returned by the data service, not the input DTO, is what gets mapped
            // back, so the caller sees the stored values and the built URLs.
            var response = await _dataService.AddAsync(ToEntity(model));

            if (response.IsSuccess)
                return Response<MediaDto>.Success(ToDto(response.Value), method: "AddAsync");
            return Response<MediaDto>.Error(response.Message, method: "AddAsync");
        }

        /// <summary>
        /// Returns the data service's Response as it is, so its message and method tag are not
        /// rewritten here as the other methods do.
        /// </summary>
        public async Task<Response<bool>> DeleteAsync(long id)
        {
            return await _dataService.DeleteAsync(id);
        }

        public async Task<Response<IList<MediaDto>>> GetAllAsync()
        {
            var response = await _dataService.GetAllAsync();

            if (response.IsSuccess)
            {
                var medias = response.Value.Select(ToDto).ToList();
                return Response<IList<MediaDto>>.Success(medias, method: "GetAllAsync");
            }

            return Response<IList<MediaDto>>.Error(response.Message, method: "GetAllAsync");
        }

        public async Task<Response<MediaDto>> UpdateAsync(long id, MediaDto model)
        {
            // The id argument reaches the data service separately from model.Id, which ToEntity
            // copies as given.
            var response = await _dataService.UpdateAsync(id, ToEntity(model));

            if (response.IsSuccess)
                return Response<MediaDto>.Success(ToDto(response.Value), method: "UpdateAsync");

            return Response<MediaDto>.Error(response.Message, method: "UpdateAsync");
        }

        /// <summary>
        /// Copies the stored fields one to one; Thumbnail is not copied, because ToDto derives it
        /// from Value.
        /// </summary>
        private Media ToEntity(MediaDto model)
        {
            return new Media
            {
                Id = model.Id,
                Name = model.Name,
                Type = model.Type,
                Value = model.Value,
                Description = model.Description,
                FileSize = model.FileSize,
                FileType = model.FileType
            };
        }

        private MediaDto ToDto(Media model)
        {
            // Value and Thumbnail join FileBaseUrl, ExposePath and the stored value with no
            // separator added, so any slashes must come from the settings. For example, base "B/",
            // path "m/" and value "clip.mp4" give Value "B/m/clip.mp4" and Thumbnail
            // "B/m/thumbnail_clip.jpg", since ChangeExtension replaces the extension with .jpg.
            return new MediaDto
            {
                Id = model.Id,
                Name = model.Name,
                Type = model.Type,
                Value = _mediaSettingsProvider.Get().FileBaseUrl +
                        _mediaSettingsProvider.Get().ExposePath +
                        model.Value,
                Thumbnail = _mediaSettingsProvider.Get().FileBaseUrl +
                            _mediaSettingsProvider.Get().ExposePath +
                            "thumbnail_" +
                            Path.ChangeExtension(model.Value, ".jpg"),
                Description = model.Description,
                FileSize = model.FileSize,
                FileType = model.FileType
            };
        }

        public async Task<Response<MediaDto>> GetByIdAsync(long id)
        {
            var response = await _dataService.GetByIdAsync(id);

            if (response.IsSuccess)
                return Response<MediaDto>.Success(ToDto(response.Value), method: "GetByIdAsync");
            return Response<MediaDto>.Error(response.Message, method: "GetByIdAsync");
        }
    }
}
