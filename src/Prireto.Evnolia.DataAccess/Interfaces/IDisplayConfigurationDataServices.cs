/*
 * Saves and deletes display configurations in batches, returning the saved items or a list of ids
 * inside a Response.
 */
using Prireto.Common.Core;
using Prireto.Evnolia.DataAccess.Domain.Asset;

namespace Prireto.Evnolia.DataAccess.Interfaces;

public interface IDisplayConfigurationDataServices
{
    Task<Response<List<DisplayConfigurationDto>>> SaveMultipleAsync(List<DisplayConfigurationDto> dtos);
    Task<Response<List<int>>> DeleteMultipleAsync(List<int> ids);
}
