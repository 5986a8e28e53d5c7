/*
 * Contract for vehicle status by operator key: full VehicleStatusInformation lists whose entries
 * may be null, or one vehicle by name. It also offers simple forms by operator or id, combined
 * responses under an optional filter, device reachability, and the combined view exported as an
 * Excel stream under the same filter.
 */
using Prireto.Common.Core;
using Prireto.Evnolia.Services.API.Domain;
using Prireto.Evnolia.Services.API.Domain.Asset;
using Prireto.Evnolia.Services.API.Domain.Dashboard.Vehicle;

namespace Prireto.Evnolia.Services.API.Interfaces.Vehicle;

public interface IVehicleStatusServices
{
    Task<IList<VehicleStatusInformation?>> LoadByOperatorAsync(string operatorKey);
    Task<VehicleStatusInformation?> LoadByVehicleNameAsync(string operatorKey, string vehicleName);
    Task<Response<IList<VehicleStatusInformationSimple>>> LoadSimpleByOperatorAsync(string operatorKey);
    Task<Response<VehicleStatusInformationSimple>> LoadSimpleByIdAsync(string operatorKey, string id);
    Task<Response<IList<VehicleStatusCombinedResponse>>> LoadCombinedByOperatorAsync(string operatorKey, VehicleStatusFilter? filter = null);
    Task<IList<VehicleDeviceReachability>> LoadDeviceReachabilityAsync(string operatorKey);
    Task<Response<Stream>> ExportCombinedToExcelAsync(string operatorKey, VehicleStatusFilter? filter = null);
}
