/*
 * Copies VehicleId and DisplayName between DisplayConfigurationDto and DisplayConfiguration. ToApi
 * and ToDto copy only these two fields each way, so a round trip keeps only them.
 */
using Prireto.Evnolia.DataAccess.Domain.Asset;
using Prireto.Evnolia.Domain.Asset;

namespace Prireto.Evnolia.DataAccess.PostgreSQL.Extensions;

/// <summary>Maps display configurations between their stored form and the API form.</summary>
public static class DisplayConfigurationDtoExtensions
{
    public static DisplayConfiguration ToApi(this DisplayConfigurationDto thisItem)
    {
        return new DisplayConfiguration
        {
            VehicleId = thisItem.VehicleId,
            DisplayName = thisItem.DisplayName
        };
    }

    public static DisplayConfigurationDto ToDto(this DisplayConfiguration thisItem)
    {
        return new DisplayConfigurationDto
        {
            VehicleId = thisItem.VehicleId,
            DisplayName = thisItem.DisplayName
        };
    }
}
