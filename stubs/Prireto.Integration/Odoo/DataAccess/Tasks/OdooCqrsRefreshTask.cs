// Stand-in for the maker's library Prireto.Integration.Odoo (not served by any registry): refreshes the CQRS read store from Odoo.
using Microsoft.Extensions.Logging;
using Prireto.Integration.Odoo.API.Interfaces;
using Prireto.Integration.Odoo.DataAccess.Interfaces;
using Prireto.Integration.Odoo.Interfaces;

namespace Prireto.Integration.Odoo.DataAccess.Tasks;

/// <summary>
/// Reads Odoo's operators and, for each, its vehicles, and makes them the operator's vehicles in the read store.
/// An operator whose vehicles cannot be read keeps the ones stored. The product categories and the helpdesk are
/// not part of the read store here.
/// </summary>
public class OdooCqrsRefreshTask
{
    private readonly IVehicleApiReadServices _vehicleApiReadServices;
    private readonly IOdooVehicleOperatorServices _odooVehicleOperatorServices;
    private readonly IOdooCqrsDataRefreshServices _odooCqrsDataRefreshServices;
    private readonly ILogger<OdooCqrsRefreshTask> _logger;

    public OdooCqrsRefreshTask(IVehicleApiReadServices vehicleApiReadServices,
        IProductCategoryApiServices productCategoryApiServices, ITicketApiServices ticketApiServices,
        IOdooHelpdeskServices odooHelpdeskServices, IOdooVehicleOperatorServices odooVehicleOperatorServices,
        IOdooCqrsDataRefreshServices odooCqrsDataRefreshServices, ILoggerFactory loggerFactory)
    {
        _vehicleApiReadServices = vehicleApiReadServices;
        _odooVehicleOperatorServices = odooVehicleOperatorServices;
        _odooCqrsDataRefreshServices = odooCqrsDataRefreshServices;
        _logger = loggerFactory.CreateLogger<OdooCqrsRefreshTask>();
    }

    public async Task ExecuteAsync()
    {
        var operators = await _odooVehicleOperatorServices.LoadOperatorsAsync();
        if (!operators.IsSuccess)
        {
            _logger.LogError("OdooCqrsRefreshTask: failed to load the operators [{errorMessage}]", operators.Message);
            return;
        }

        foreach (var vehicleOperator in operators.Value)
        {
            var vehicles = await _vehicleApiReadServices.LoadVehiclesByOperatorAsync(vehicleOperator.Id);
            if (!vehicles.IsSuccess)
            {
                _logger.LogError("OdooCqrsRefreshTask: failed to load the vehicles of [{operatorKey}], keeping the stored ones [{errorMessage}]",
                    vehicleOperator.Key, vehicles.Message);
                continue;
            }

            await _odooCqrsDataRefreshServices.RefreshVehiclesAsync(vehicleOperator.Key, vehicles.Value);
            _logger.LogInformation("OdooCqrsRefreshTask: [{count}] vehicles of [{operatorKey}] refreshed", vehicles.Value.Count, vehicleOperator.Key);
        }
    }
}
