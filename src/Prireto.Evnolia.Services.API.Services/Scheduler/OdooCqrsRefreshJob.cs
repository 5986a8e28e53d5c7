/*
 * Refreshes Odoo-backed data on each Quartz trigger. The job keeps the six Odoo services and the
 * logger factory it is given, passes them to a new OdooCqrsRefreshTask on every execution, and
 * awaits that task. Any exception from the task is logged with its message and not rethrown to the
 * scheduler.
 */
using Prireto.Integration.Odoo.API.Interfaces;
using Prireto.Integration.Odoo.DataAccess.Interfaces;
using Prireto.Integration.Odoo.DataAccess.Tasks;
using Prireto.Integration.Odoo.Interfaces;
using Microsoft.Extensions.Logging;
using Quartz;

namespace Prireto.Evnolia.Services.API.Services.Scheduler;

public class OdooCqrsRefreshJob : IJob
{
	private IVehicleApiReadServices _vehicleApiReadServices;
	private IProductCategoryApiServices _productCategoryApiServices;
	private ITicketApiServices _ticketApiServices;
	private IOdooHelpdeskServices _odooHelpdeskServices;
	private IOdooVehicleOperatorServices _odooVehicleOperatorServices;
	private IOdooCqrsDataRefreshServices _odooCqrsDataRefreshServices;
	private readonly ILogger<OdooCqrsRefreshJob> _logger;
	private ILoggerFactory _loggerFactory;

	public OdooCqrsRefreshJob(
		IVehicleApiReadServices vehicleApiReadServices,
		IProductCategoryApiServices productCategoryApiServices,
		ITicketApiServices ticketApiServices,
		IOdooHelpdeskServices odooHelpdeskServices,
		IOdooVehicleOperatorServices odooVehicleOperatorServices,
		IOdooCqrsDataRefreshServices odooCqrsDataRefreshServices,
		ILoggerFactory loggerFactory)
	{
		_vehicleApiReadServices = vehicleApiReadServices;
		_productCategoryApiServices = productCategoryApiServices;
		_ticketApiServices = ticketApiServices;
		_odooHelpdeskServices = odooHelpdeskServices;
		_odooVehicleOperatorServices = odooVehicleOperatorServices;
		_odooCqrsDataRefreshServices = odooCqrsDataRefreshServices;
		_loggerFactory = loggerFactory;
		// The logger factory is also stored so that each task can create its own loggers.
		_logger = _loggerFactory.CreateLogger<OdooCqrsRefreshJob>();
	}

	public async Task Execute(IJobExecutionContext context)
	{
		try
		{
			// The task is created per run, so no task state carries over between executions.
			var task = new OdooCqrsRefreshTask(
				_vehicleApiReadServices,
				_productCategoryApiServices,
				_ticketApiServices,
				_odooHelpdeskServices,
				_odooVehicleOperatorServices,
				_odooCqrsDataRefreshServices,
				_loggerFactory);

			await task.ExecuteAsync();
		}
		catch (Exception ex)
		{
			// Failures are logged with their message and swallowed, so this execution still
			// completes from the scheduler's point of view.
			_logger.LogError(ex,
				"Error in executing OdooCqrsRefreshJob with message: [{errorMessage}]",
				ex.Message);
		}
	}
}
