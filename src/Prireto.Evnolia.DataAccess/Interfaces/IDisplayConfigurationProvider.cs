using Prireto.Evnolia.DataAccess.Domain.Asset;

namespace Prireto.Evnolia.DataAccess.Interfaces;

/// <summary>The cached display configurations; cleared when the table changes.</summary>
public interface IDisplayConfigurationProvider
{
    IReadOnlyList<DisplayConfigurationDto> DisplayConfigurations { get; }
    IList<DisplayConfigurationDto> GetByVehicleId(string vehicleId);
    void ClearCachedConfigurations();
}
