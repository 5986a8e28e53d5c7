/*
 * Contract for loading product DTOs for a vehicle number and IP address, from a default source or
 * an IP camera config, and for saving a product property from an MQTT message.
 */
using Prireto.Common.Core;
using Prireto.Integration.MQTT.Domain;
using Prireto.Evnolia.DataAccess.Domain.Asset;

namespace Prireto.Evnolia.Services.API.Interfaces;

public interface IProductServices
{
    Task<Response<IList<ProductDto>>> GetProductsAsync(string vehicleNo, string ipAddress);
    Task<Response<IList<ProductDto>>> GetProductsFromIpCamConfigAsync(string vehicleNo, string ipAddress);
    Task<Response<bool>> SaveProductProperty(MTMqttMessage message);
}
