/*
 * Quartz job that asks the vehicle onboarding service to reload its onboarding list from the API,
 * passing true to GetOnboardingDataListFromApiAsync, and logs any failure instead of rethrowing
 * it.
 */
using Prireto.Common.Abstractions.Caching;
using Prireto.Evnolia.Services.API.Interfaces.Vehicle;
using Microsoft.Extensions.Logging;
using Quartz;

namespace Prireto.Evnolia.Services.API.Services.Scheduler;

public class UpdateOnboardingVehiclesJob : IJob
{
    private IVehicleOnboardingServices _vehicleOnboardingServices;
    private readonly ILogger<UpdateOnboardingVehiclesJob> _logger;

    public UpdateOnboardingVehiclesJob(IVehicleOnboardingServices vehicleOnboardingServices, ICacheService cacheService,
        ILoggerFactory loggerFactory)
    {
        _vehicleOnboardingServices = vehicleOnboardingServices;
        _logger = loggerFactory.CreateLogger<UpdateOnboardingVehiclesJob>();
    }

    public async Task Execute(IJobExecutionContext context)
    {
        _logger.LogInformation("Execute job to update vehicle onboarding list");
        try
        {
            await _vehicleOnboardingServices.GetOnboardingDataListFromApiAsync(true);
        }
        catch (Exception e)
        {
            // The exception is logged and not rethrown, so a failed reload shows up only in this
            // log entry and the next scheduled run proceeds as usual.
            _logger.LogError(e, "Error on updating vehicle onboarding list with message: [{errorMessage}]", e.Message);
        }
    }
}
