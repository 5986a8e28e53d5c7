/*
 * Quartz job that, on each run, takes the JobData string from the merged job data map and hands it
 * to two tasks run in order. UpsertLatestMqttHeartbeatTask runs first, using the MQTT data access
 * services. SyncVehicleTask runs second, using the Odoo data access, onboarding, vehicle info and
 * asset type services plus an OperatorName value. The constructor only stores the injected
 * services. Both tasks are created fresh inside Execute, so only those services carry over between
 * runs.
 */
using Prireto.Common.Core.Exceptions;
using Prireto.Common.Core.Extensions;
using Prireto.Integration.MQTT.DataAccess.Interfaces;
using Prireto.Integration.MQTT.DataAccess.Tasks;
using Prireto.Integration.MQTT.Messages;
using Prireto.Integration.Odoo.DataAccess.Interfaces;
using Prireto.Evnolia.DataAccess.Interfaces;
using Prireto.Evnolia.Services.API.Interfaces;
using Prireto.Evnolia.Services.API.Interfaces.Vehicle;
using Prireto.Evnolia.Services.API.Services.Tasks;
using Microsoft.Extensions.Logging;
using Quartz;
using Quartz.Util;

namespace Prireto.Evnolia.Services.API.Services.Scheduler;

public class UpsertLatestMqttHeartbeatMessageJob : IJob
{
    private IMqttDataAccessServices _mqttDataAccessServices;
    private IOdooCqrsDataAccessServices _odooCqrsDataAccessServices;
    private IVehicleOnboardingServices _vehicleOnboardingServices;
    private IVehicleInfoSettingsProvider _vehicleInfoSettingsProvider;
    private IAssetTypeProvider _assetTypeProvider;
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger<UpsertLatestMqttHeartbeatMessageJob> _logger;
    public UpsertLatestMqttHeartbeatMessageJob(
        IMqttDataAccessServices mqttDataAccessServices,
        IOdooCqrsDataAccessServices odooCqrsDataAccessServices,
        IVehicleOnboardingServices vehicleOnboardingServices,
        IVehicleInfoSettingsProvider vehicleInfoSettingsProvider,
        IAssetTypeProvider assetTypeProvider,
        ILoggerFactory loggerFactory)
    {
        _mqttDataAccessServices = mqttDataAccessServices;
        _odooCqrsDataAccessServices = odooCqrsDataAccessServices;
        _vehicleOnboardingServices = vehicleOnboardingServices;
        _vehicleInfoSettingsProvider = vehicleInfoSettingsProvider;
        _assetTypeProvider = assetTypeProvider;
        _loggerFactory = loggerFactory;
        _logger = loggerFactory.CreateLogger<UpsertLatestMqttHeartbeatMessageJob>();
    }

    public async Task Execute(IJobExecutionContext context)
    {
        var jobKey = context.JobDetail.Key;
        // The merged map combines job detail data with trigger data, and trigger entries take
        // precedence, so JobData and OperatorName may come from either.
        JobDataMap mergedJobDataMap = context.MergedJobDataMap;
        var jobData = mergedJobDataMap.GetString("JobData");
        // This check sits outside the try block, so a missing JobData exception leaves this method
        // and reaches Quartz instead of being logged and ignored below.
        if (jobData is null)
        {
            throw new CoreConfigurationException($"Failed to execute Job [{jobKey}] - No JobData set");
        }

        try
        {
            var operatorName = mergedJobDataMap.GetString("OperatorName").OrEmpty();
            var upsertLatestMqttHeartbeatTask = new UpsertLatestMqttHeartbeatTask(_mqttDataAccessServices, jobData, _loggerFactory);
            var syncVehicleTask = new SyncVehicleTask(
                _odooCqrsDataAccessServices,
                _vehicleOnboardingServices,
                _vehicleInfoSettingsProvider,
                _assetTypeProvider,
                jobData,
                operatorName,
                _loggerFactory);

            await upsertLatestMqttHeartbeatTask.ExecuteAsync();
            // This runs only after the heartbeat upsert finishes; if that task throws, control
            // jumps to the catch and the vehicle sync is skipped for this run.
            await syncVehicleTask.ExecuteAsync();
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error in executing UpsertLatestMqttHeartbeatMessageJob with message: [{errorMessage}]",
                e.Message);
        }
    }
}
