/*
 * Processes one MQTT message per job execution. The payload is read from the "JobData" entry of
 * the merged job data map, and an optional "OperatorName" entry is read too. Both are passed to a
 * new ProcessMqttMessageTask together with the processing services.
 */
using Prireto.Common.Core.Exceptions;
using Prireto.Common.Core.Extensions;
using Prireto.Evnolia.Services.API.Interfaces;
using Prireto.Evnolia.Services.API.Services.Tasks;
using Microsoft.Extensions.Logging;
using Quartz;
using Quartz.Util;

namespace Prireto.Evnolia.Services.API.Services.Scheduler
{
    public class ProcessMqttMessageJob : IJob
	{
		private IMqttMessageProcessingServices _mqttMessageProcessingServices;
		private ILoggerFactory _loggerFactory;
		private readonly ILogger<ProcessMqttMessageJob> _logger;


		public ProcessMqttMessageJob(IMqttMessageProcessingServices mqttMessageProcessingServices, ILoggerFactory loggerFactory)
		{
			_mqttMessageProcessingServices = mqttMessageProcessingServices;
			_loggerFactory = loggerFactory;

			_logger = _loggerFactory.CreateLogger<ProcessMqttMessageJob>();
		}

		public async Task Execute(IJobExecutionContext context)
		{
			var jobKey = context.JobDetail.Key;
			// The merged map combines job detail data with trigger data, and trigger values take
			// precedence.
			var jobDataMap = context.MergedJobDataMap;

			var jobData = jobDataMap.GetString("JobData");
			// This check sits outside the try block, so a missing payload surfaces to Quartz as an
			// exception instead of being logged here.
			if (jobData == null)
			{
				throw new CoreConfigurationException($"Failed to execute Job [{jobKey}] - No JobData set");
			}

			try
			{
				var operatorName = jobDataMap.GetString("OperatorName").OrEmpty();
				var processMqttMessageTask = new ProcessMqttMessageTask(_mqttMessageProcessingServices, jobData, operatorName, _loggerFactory);
				await processMqttMessageTask.ExecuteAsync();
			}
			catch (Exception ex)
			{
				// Errors that occur while processing are logged and not rethrown.
				_logger.LogError(ex, "Error in executing ProcessMqttMessageJob with message: [{errorMessage}]", ex.Message);
			}
		}
	}
}
