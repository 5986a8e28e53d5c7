/*
 * Serves vehicle lookups by forwarding each call, unchanged, to the Odoo CQRS data access service
 * and returning its result as is. The operator key scopes every lookup.
 */
using Prireto.Integration.Odoo.API.Domain.Vehicle;
using Prireto.Integration.Odoo.DataAccess.Interfaces;
using Prireto.Evnolia.Services.API.Interfaces.Vehicle;
using Microsoft.Extensions.Logging;

namespace Prireto.Evnolia.Services.API.Services;

public class OdooVehicleServices : IOdooVehicleServices
{
    private IOdooCqrsDataAccessServices OdooCqrsDataAccessServices;
    private readonly ILogger<OdooVehicleServices> _logger;

    public OdooVehicleServices(IOdooCqrsDataAccessServices odooCqrsDataAccessServices, ILoggerFactory loggerFactory)
    {
        OdooCqrsDataAccessServices = odooCqrsDataAccessServices;
        _logger = loggerFactory.CreateLogger<OdooVehicleServices>();
    }

    /// <summary>
    /// The sync and async forms call separate data-access methods, so a change to one path does not
    /// reach the other. An id lookup exists only in async form.
    /// </summary>
    public IList<Vehicle> LoadByOperator(string operatorKey) =>
        OdooCqrsDataAccessServices.LoadVehiclesByOperator(operatorKey);

    public async Task<IList<Vehicle>> LoadByOperatorAsync(string operatorKey) =>
        await OdooCqrsDataAccessServices.LoadVehiclesByOperatorAsync(operatorKey);

    public Vehicle LoadByVehicleName(string operatorKey, string vehicleName) =>
        OdooCqrsDataAccessServices.LoadVehicleByName(operatorKey, vehicleName);

    public async Task<Vehicle> LoadByVehicleIdAsync(string operatorKey, string id) =>
        await OdooCqrsDataAccessServices.LoadVehicleByIdAsync(operatorKey, id);

    public async Task<Vehicle> LoadByVehicleNameAsync(string operatorKey, string vehicleName) =>
        await OdooCqrsDataAccessServices.LoadVehicleByNameAsync(operatorKey, vehicleName);
}
