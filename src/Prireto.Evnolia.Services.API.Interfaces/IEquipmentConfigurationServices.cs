/*
 * Contract for loading one equipment configuration by serial number, and for setting a product
 * number and version across many serial numbers, which returns a list of update responses.
 */
using Prireto.Common.Core;
using Prireto.Evnolia.Domain.Config;

namespace Prireto.Evnolia.Services.API.Interfaces;

public interface IEquipmentConfigurationServices
{
    Response<EquipmentConfiguration> LoadEquipmentConfiguration(string serialNo);
    IList<EquipmentConfigurationUpdateResponse> UpdateEquipmentConfigurations(IList<string> serialNrs, string productNo, string version);
}
