/*
 * Scheduled job that asks the UICC collector service to collect on each run, logging the start of
 * the run and any exception.
 */
using Prireto.Evnolia.Services.API.Interfaces;
using Microsoft.Extensions.Logging;
using Quartz;

namespace Prireto.Evnolia.Services.API.Services.Scheduler;

public class CollectUiccJob : IJob
{
    private readonly IUiccCollectorServices _uiccCollectorServices;
    private readonly ILogger<CollectUiccJob> _logger;

    public CollectUiccJob(IUiccCollectorServices uiccCollectorServices, ILoggerFactory loggerFactory)
    {
        _uiccCollectorServices = uiccCollectorServices;
        _logger = loggerFactory.CreateLogger<CollectUiccJob>();
    }

    public async Task Execute(IJobExecutionContext context)
    {
        _logger.LogInformation("Execute job to collect UICC");
        try
        {
            await _uiccCollectorServices.CollectAsync();
        }
        catch (Exception ex)
        {
            // The exception is logged and not rethrown, so a failed collection does not fault the
            // Quartz run.
            _logger.LogError(ex, message: "Error on collecting UICC: [{errorMessage}]",
                ex.Message);
        }
    }
}
