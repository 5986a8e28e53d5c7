using Prireto.Common.Core;
using Prireto.Evnolia.DataAccess.Domain.Asset;

namespace Prireto.Evnolia.DataAccess.PostgreSQL.Extensions;

public static class SystemConfigurationDtoExtensions
{
    /// <summary>The dropdown item of the configuration the row belongs to (its config id).</summary>
    public static DropdownResponse ToDropdownResponse(this SystemConfigurationDto thisItem)
    {
        var configId = thisItem.ConfigId.ToString(System.Globalization.CultureInfo.InvariantCulture);
        return new DropdownResponse
        {
            Value = configId,
            Label = configId
        };
    }
}
