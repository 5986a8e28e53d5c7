/*
 * Copies a SystemConfigurationDto onto a SystemConfiguration entity in place; only Id is
 * transferred.
 */
using Prireto.Evnolia.DataAccess.Domain.Asset;
using Prireto.Evnolia.Services.API.Domain.Asset;

namespace Prireto.Evnolia.Services.API.Services.Extensions;

public static class SystemConfigurationExtensions
{
    public static void UpdateFrom(this SystemConfiguration thisItem, SystemConfigurationDto dto)
    {
        thisItem.Id = dto.Id;
    }
}
