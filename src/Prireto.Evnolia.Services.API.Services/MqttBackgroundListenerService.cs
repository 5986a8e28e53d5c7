/*
 * Keeps one MQTT client connected to the broker while the host runs, receives every topic, and
 * turns device messages into work items on a shared processing queue. StartAsync creates the
 * client, attaches the receive and disconnect handlers, connects, subscribes and makes sure a
 * Quartz cleanup job exists. StopAsync detaches the disconnect handler before disconnecting.
 * Incoming messages are routed by topic prefix: broker $SYS connection states are stored directly,
 * version topics and other 'mt/' topics are parsed, filtered and enqueued, and heartbeats also
 * update the maintenance dashboard. A drop is broadcast over SignalR and followed by one delayed
 * reconnect and resubscribe.
 */
using System.Text.Json;
using Prireto.Common.Scheduler.Interfaces;
using Prireto.Infrastructure.SignalR.Server.Hubs;
using Prireto.Integration.MQTT.DataAccess.AppCode;
using Prireto.Integration.MQTT.DataAccess.Interfaces;
using Prireto.Integration.MQTT.Domain;
using Prireto.Integration.MQTT.Extensions;
using Prireto.Integration.MQTT.Interfaces;
using Prireto.Integration.MQTT.Services.Scheduler;
using Prireto.Integration.MQTT.Utils;
using Prireto.Evnolia.DataAccess.PostgreSQL;
using Prireto.Evnolia.Services.API.Domain;
using Prireto.Evnolia.Services.API.Interfaces;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using MQTTnet;
using Npgsql;
using ILogger = Microsoft.Extensions.Logging.ILogger;

namespace Prireto.Evnolia.Services.API.Services;

/// <summary>
/// The host calls StartAsync at startup and StopAsync at shutdown. In between, the MQTT client's
/// callbacks run the handlers below, and they share _mqttClient with both methods.
/// </summary>
public class MqttBackgroundListenerService : IHostedService
{
    private readonly IMqttClientProvider _mqttClientProvider;
    private readonly IProductServices _productServices;
    private readonly ISchedulerProviderService _schedulerProviderService;
    private readonly IMaintenanceDashboardServices _maintenanceServices;
    private readonly IMqttDataAccessServices _mqttDataAccessServices;
    private readonly IProcessQueue<MqttWorkItem> _processQueue;
    private readonly IHubContext<MqttSignalRHub> _hubContext;
    private readonly ILogger<MqttBackgroundListenerService> _logger;
    private readonly Prireto.Integration.MQTT.Domain.MqttClientSettings _mqttClientSettings;
    private readonly Prireto.Evnolia.Domain.Settings.OperatorInfoSettings _operatorInfoSettings;
    /// <summary>
    /// Set lazily by GetScheduler and reused afterwards.
    /// </summary>
    private Quartz.IScheduler? _scheduler;
    /// <summary>
    /// Null until StartAsync creates it. ConnectAsync, SubscribeAsync and
    /// StopAndDisconnectMqttClient log an error and return early while it is still null.
    /// </summary>
    private MQTTnet.IMqttClient? _mqttClient;

    public MqttBackgroundListenerService(
        IMqttClientProvider mqttClientProvider,
        Prireto.Integration.MQTT.Interfaces.IMqttClientSettingsProvider mqttClientSettingsProvider,
        IProductServices productServices,
        IOperatorInfoSettingsProvider operatorInfoSettingsProvider,
        ISchedulerProviderService schedulerProviderService,
        IMaintenanceDashboardServices maintenanceServices,
        IMqttDataAccessServices mqttDataAccessServices,
        IProcessQueue<MqttWorkItem> processQueue,
        IHubContext<MqttSignalRHub> hubContext,
        ILogger<MqttBackgroundListenerService> logger
    )
    {
        _mqttClientProvider = mqttClientProvider;
        _productServices = productServices;
        _schedulerProviderService = schedulerProviderService;
        _maintenanceServices = maintenanceServices;
        _mqttDataAccessServices = mqttDataAccessServices;
        _processQueue = processQueue;
        _hubContext = hubContext;
        _logger = logger;
        // Both settings objects are fetched once here, so every later connect, including
        // reconnects after a drop, reads this same settings object.
        _mqttClientSettings = mqttClientSettingsProvider.Get();
        _operatorInfoSettings = operatorInfoSettingsProvider.Get();
    }


    public async Task StartAsync(CancellationToken cancellationToken)
    {
        // Any failure is logged and, after a 10-second wait, StartAsync returns normally, so the
        // host keeps starting even if the client is unconnected or the cleanup job is unscheduled.
        // If the token is cancelled during a wait, Task.Delay throws instead.
        try
        {
            _logger.LogInformation("MQTTBackgroundListenerService.StartAsync");
            // Registers the 'MQTT' watchdog entry that ApplicationMessageReceivedAsync pulses on
            // every incoming message.
            WatchdogPulseRegistry.Register("MQTT");

            _mqttClient = _mqttClientProvider.CreateClient();
            // Handlers are attached before ConnectAsync and SubscribeAsync, so messages and drops
            // that occur right after connecting already reach them.
            _mqttClient.ApplicationMessageReceivedAsync += ApplicationMessageReceivedAsync;
            _mqttClient.DisconnectedAsync += DisconnectedAsync;
            await ConnectAsync(cancellationToken);
            await SubscribeAsync(cancellationToken);
            // Runs after the MQTT setup, so a scheduler or database failure here is caught below
            // without undoing the connection.
            await ScheduleCleanJobIfNeeded(BuildCleanupOldMqttMessagesJob());

            await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);
        }
        catch (NpgsqlException ex) when (ex.Message.Contains("timeout", StringComparison.OrdinalIgnoreCase))
        {
            // Only Npgsql errors whose message contains 'timeout' in any letter case land here.
            // Other Npgsql errors fall through to the general handler.
            _logger.LogWarning("DB connection pool exhausted: {Message}", ex.Message);
            await Task.Delay(TimeSpan.FromSeconds(10), cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unhandled exception in background worker");
            await Task.Delay(TimeSpan.FromSeconds(10), cancellationToken);
        }
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation($"MQTTBackgroundListenerService.StopAsync");
        // This is true only when there was no client, and in that case the one-second wait below
        // is skipped.
        var stop = await StopAndDisconnectMqttClient(cancellationToken);
        if (stop) return;

        await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);
    }

    private async Task<bool> StopAndDisconnectMqttClient(CancellationToken cancellationToken)
    {
        if (_mqttClient is null)
        {
            _logger.LogError($"MqttBackgroundListenerService.StopAsync -> mqttClient property is already NULL");
            return true;
        }

        var mqttClientDisconnectOptions = new MqttClientDisconnectOptionsBuilder()
            .WithReason(MqttClientDisconnectOptionsReason.NormalDisconnection)
            .Build();

        // The service disconnects on purpose: no reconnect (StartAsync hooks the handler on its new client)
        _mqttClient.DisconnectedAsync -= DisconnectedAsync;
        try
        {
            // A disconnect failure is logged, not rethrown, so host shutdown continues.
            await _mqttClient.DisconnectAsync(mqttClientDisconnectOptions, cancellationToken);
            _logger.LogInformation($"MqttBackgroundListenerService.DisconnectAsync");
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Failed To disconnect MqttClient {exceptionMessage}", exception.Message);
        }

        return false;
    }

    private async Task DisconnectedAsync(MqttClientDisconnectedEventArgs args)
    {
        // The exception text is used when there is one. Otherwise the name of the MQTTnet
        // disconnect reason is logged.
        var message = args.Exception?.Message ?? args.Reason.ToString();
        _logger.LogError("MQTT disconnect due to [{message}]", message);
        // Notifies every SignalR client of MqttSignalRHub. 'Connected' is sent only if the client
        // reports connected after the reconnect below.
        await _hubContext.Clients.All.SendAsync("Disconnected");
        
        // There is a single reconnect attempt after five seconds, with no cancellation token.
        // ConnectAsync and SubscribeAsync log their own failures instead of throwing, so a failed
        // attempt ends here with nothing thrown.
        await Task.Delay(TimeSpan.FromSeconds(5));
        await ConnectAsync();
        // Subscriptions are sent again after reconnecting, because a new broker session may not
        // keep the earlier ones.
        await SubscribeAsync();
        if (_mqttClient?.IsConnected == true) await _hubContext.Clients.All.SendAsync("Connected");
    }

    private async Task ApplicationMessageReceivedAsync(MqttApplicationMessageReceivedEventArgs arg)
    {
        // Every message counts as a watchdog pulse, including ones ignored below.
        WatchdogPulseRegistry.Pulse("MQTT");

        var topic = arg.ApplicationMessage.Topic;

        // Topics starting with 'ready' in any letter case are dropped before any other routing.
        if (topic.StartsWith("ready", StringComparison.InvariantCultureIgnoreCase)) return;

        if (topic.StartsWith("$SYS/broker/connection/"))
        {
            var payload = MqttPayloadParser.ParseToString(arg.ApplicationMessage.Payload);
            await HandleMqttSystemConnectionMessage(topic, payload);
        }

        // Among 'mt/' topics, any topic containing 'cpu/versions' goes only to the version
        // handler. All others are queued, and those ending in '/heartbeat' also update the
        // maintenance dashboard.
        if (topic.StartsWith("mt/"))
        {
            if (topic.Contains("cpu/versions"))
            {
                HandleMqttDeviceVersionMessage(arg);
            }
            else
            {
                HandleMqttMessage(arg);
                if (topic.EndsWith("/heartbeat"))
                {
                    // This runs regardless of the filters in HandleMqttMessage, so a heartbeat
                    // dropped there as retained or invalid still reaches the dashboard. It is
                    // awaited inside the receive callback.
                    await HandleMqttMaintenanceHeartbeatMessage(arg);
                }
            }
        }
    }

    /// <summary>
    /// Parses the message a second time instead of reusing the result from HandleMqttMessage.
    /// </summary>
    private async Task HandleMqttMaintenanceHeartbeatMessage(MqttApplicationMessageReceivedEventArgs arg)
    {
        // Map naar RawMqttMessage
        var rawMqttMessage = MqttMessageParser.ToRawMqttMessage(arg);
        // Map naar een MqttMessage
        var mqttMessage = MqttMessageBuilder.BuildFromRaw(rawMqttMessage);

        await _maintenanceServices.UpdateDashboardAsync(mqttMessage);
    }

    private async Task HandleLoaderMessage(MqttApplicationMessageReceivedEventArgs arg)
    {
        // Map naar RawMqttMessage
        var rawMqttMessage = await Task.Run(() =>
            MqttMessageParser.ToRawMqttMessage(arg));
        // Map naar een MqttMessage
        var mqttMessage = await Task.Run(() => MqttMessageBuilder.BuildFromRaw(rawMqttMessage));

        await _productServices.SaveProductProperty(mqttMessage);
    }

    private async Task HandleMqttSystemConnectionMessage(string topic, string payload)
    {
        // Only '/state' topics under the broker connection tree are stored. The prefix check
        // repeats the caller's, so this method also works when called on its own.
        if (!topic.StartsWith("$SYS/broker/connection/")) return;
        if (!topic.EndsWith("/state")) return;

        var mqttSystemConnectionMessage = new MTMqttSystemConnectionMessage(topic, payload);
        await _mqttDataAccessServices.SaveSystemConnectionMessageAsync(mqttSystemConnectionMessage);
    }

    private void HandleMqttMessage(MqttApplicationMessageReceivedEventArgs arg)
    {
        // Map naar RawMqttMessage
        var rawMqttMessage = MqttMessageParser.ToRawMqttMessage(arg);
        // Messages that the parser or the builder cannot map are dropped without logging.
        if (rawMqttMessage is null) return;

        // Map naar een MqttMessage
        var mqttMessage = MqttMessageBuilder.BuildFromRaw(rawMqttMessage);
        if (mqttMessage is null) return;

        if (!IsMessageValid(mqttMessage)) return;

        MqttWorkItem workItem;

        // The order of the checks decides the outcome. A message that matches several kinds is
        // queued as the first kind matched: heartbeat, then alert, then CCTV upload, then device
        // service status. Anything else becomes a generic item.
        if (mqttMessage.IsHeartbeat())
            workItem = new HeartbeatWorkItem(new MTMqttHeartbeat(mqttMessage));
        else if (mqttMessage.IsAlert())
            workItem = new AlertWorkItem(new MTMqttAlert(mqttMessage));
        else if (mqttMessage.IsCctvUploadMessage())
            workItem = new CctvUploadWorkItem(mqttMessage.ToCctvUploadProgressEvent());
        else if (mqttMessage.IsDeviceServiceStatus())
            workItem = new DeviceServiceStatusWorkItem(mqttMessage);
        else
            workItem = new GenericMessageWorkItem(mqttMessage);

        // This only enqueues the item. Storage and other side effects happen in whatever drains
        // _processQueue, not in the MQTT callback.
        _processQueue.Enqueue(workItem);
    }

    /// <summary>
    /// Handles device version messages from the MQTT topic "mt/cpu/versions".
    /// Parses the actual topic (for UUID exchange detection) and enqueues for processing.
    /// </summary>
    private void HandleMqttDeviceVersionMessage(MqttApplicationMessageReceivedEventArgs arg)
    {
        // Get the actual topic and payload
        var topic = arg.ApplicationMessage.Topic;
        var payload = MqttPayloadParser.ParseToString(arg.ApplicationMessage.Payload);

        // Parse UnitTokenId from actual topic (for UUID mismatch detection)
        var topicParts = topic.Split('/');
        // Segments are mapped by position. For example, 'mt/7/12/abc/1/cpu/versions' gives
        // parentId 'mt', operatorId '7', vehicleId '12', unitTokenId 'abc' and directionId '1'.
        // Any missing segment becomes an empty string.
        var parentId = topicParts.Length > 0 ? topicParts[0] : string.Empty;
        var operatorId = topicParts.Length > 1 ? topicParts[1] : string.Empty;
        var vehicleId = topicParts.Length > 2 ? topicParts[2] : string.Empty;
        var unitTokenId = topicParts.Length > 3 ? topicParts[3] : string.Empty;
        var directionId = topicParts.Length > 4 ? topicParts[4] : string.Empty;

        // Create MqttMessage with the actual topic
        var mqttMessage = new MTMqttMessage
        {
            Topic = topic,
            ParentId = parentId,
            OperatorId = operatorId,
            VehicleId = vehicleId,
            UnitTokenId = unitTokenId,
            DirectionId = directionId,
            MessageType = "versions",
            PayloadJson = payload,
            TimeStamp = DateTime.UtcNow,
            CreateDate = DateTime.UtcNow,
            IsValidTopic = true
        };

        // IsValidTopic is set to true above, and no retain or IsMessageValid check runs on this
        // path. The only things that stop the message are a missing or '0' vehicle id and an empty
        // payload.
        if (string.IsNullOrEmpty(mqttMessage.VehicleId) || mqttMessage.VehicleId == "0")
        {
            return;
        }

        if (string.IsNullOrEmpty(mqttMessage.PayloadJson))
        {
            return;
        }

        _processQueue.Enqueue(new DeviceVersionWorkItem(mqttMessage));
    }

    private Quartz.IScheduler GetScheduler()
    {
        // Fetched on first use under the name 'MqttBackgroundListenerService' and then cached in
        // _scheduler.
        if (_scheduler is null)
        {
            _scheduler = _schedulerProviderService.GetScheduler("MqttBackgroundListenerService");
        }

        return _scheduler;
    }

    private Quartz.IJobDetail BuildCleanupOldMqttMessagesJob()
    {
        // The fixed identity, name 'cleanupoldmqttmessages' in group 'mqtt', lets
        // ScheduleCleanJobIfNeeded recognise the job on later starts.
        var jobDetail = Quartz.JobBuilder.Create<CleanupOldMqttMessagesJob>()
            .WithIdentity("cleanupoldmqttmessages", "mqtt")
            .Build();
        return jobDetail;
    }

    private async Task ScheduleCleanJobIfNeeded(Quartz.IJobDetail cleanupOldMqttMessagesJob)
    {
        var scheduler = GetScheduler();
        var jobKey = cleanupOldMqttMessagesJob.Key;
        // When the job already exists, its trigger is left as it is, so a restart neither
        // duplicates nor resets the schedule.
        var jobKeyExists = await scheduler.CheckExists(jobKey);
        if (jobKeyExists)
        {
            _logger.LogInformation(
                "CleanupOldMqttMessagesJob already scheduled -> JobKey=[{jobKey}] -> no need to reschedule", jobKey);
            return;
        }

        _logger.LogInformation(
            "CleanupOldMqttMessagesJob scheduling for next 2AM, repeating every 12 hours -> JobKey=[{jobKey}]",
            jobKey);
        // Example: if the service starts at 14:30 local time, the trigger first fires tomorrow at
        // 02:00 and then every 12 hours, alternating between 14:00 and 02:00.
        var next2Am = GetNext2AM();
        var triggerStartAt = new DateTimeOffset(next2Am);
        var intervalInHours = 12;

        // The trigger name is the job key's text plus '_trgr', which gives
        // 'mqtt.cleanupoldmqttmessages_trgr' in Quartz's default trigger group.
        var cleanHistoryTrigger = Quartz.TriggerBuilder.Create()
            .WithIdentity($"{jobKey}_trgr")
            .StartAt(triggerStartAt)
            .WithSchedule(Quartz.SimpleScheduleBuilder.RepeatHourlyForever(intervalInHours))
            .Build();

        await scheduler.ScheduleJob(cleanupOldMqttMessagesJob, cleanHistoryTrigger);
    }

    private static DateTime GetNext2AM()
    {
        var now = DateTime.Now;
        // Built from local time with an unspecified kind, which new DateTimeOffset(DateTime) then
        // treats as local time.
        var t = new DateTime(now.Year, now.Month, now.Day, 2, 0, 0);
        // Only a time strictly after 02:00 today moves to tomorrow. At 01:59 the result is today
        // at 02:00, and at 02:00:01 it is tomorrow at 02:00.
        if (now > t) t = t.AddDays(1);
        return t;
    }

    private async Task<MqttClientConnectResult> ConnectAsync(CancellationToken cancellationToken = default)
    {
        // An empty result is returned when the client is null, is already connected, or the
        // connect throws. StartAsync and DisconnectedAsync ignore the returned value.
        var connectResult = new MqttClientConnectResult();
        _logger.LogInformation("MQTTBackgroundListenerService.ConnectAsync -> Settings -> [{mqttClientSettings}]",
            _mqttClientSettings);


        if (_mqttClient is null)
        {
            _logger.LogError("MqttBackgroundListenerService.ConnectAsync -> mqttClient property is NULL");
            return connectResult;
        }

        MqttClientOptions mqttClientOptions;
        if (string.IsNullOrEmpty(_mqttClientSettings.UserName))
        {
            mqttClientOptions = new MqttClientOptionsBuilder()
                .WithTcpServer(_mqttClientSettings.Host, _mqttClientSettings.Port)
                .WithCredentials("X", "X")
                .Build();
        }
        else
        {
            mqttClientOptions = new MqttClientOptionsBuilder()
                .WithTcpServer(_mqttClientSettings.Host, _mqttClientSettings.Port)
                .WithCredentials(_mqttClientSettings.UserName, _mqttClientSettings.Password)
                .Build();
        }

        try
        {
            // A client that is already connected is left alone, so a repeat call makes no second
            // connect attempt.
            if (!_mqttClient.IsConnected)
            {
                connectResult = await _mqttClient.ConnectAsync(mqttClientOptions, cancellationToken);
                _logger.LogInformation("ConnectAsync -> ConnectionResult - {connectionResult}", connectResult);
            }
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Failed To Connect MqttClient {exceptionMessage}", exception.Message);
        }
        
        return connectResult;
    }

    private async Task<MqttClientSubscribeResult?> SubscribeAsync(CancellationToken cancellationToken = default)
    {
        var subscribeToSys = false;

        if (_mqttClient is null)
        {
            _logger.LogError("MqttBackgroundListenerService.SubscribeAsync -> mqttClient property is NULL");
            return null;
        }

        // Under MQTT rules '#' matches every topic except those starting with '$'. Broker
        // connection states therefore need their own $SYS/broker/connection/# filter.
        var mqttFactory = new MqttClientFactory();
        
        // alle messages
        var mqttSubscribeOptionsGeneral = mqttFactory.CreateSubscribeOptionsBuilder()
            .WithTopicFilter(f => { f.WithTopic("#"); })
            .Build();

        // alleen systeem messages ($SYS)
        var mqttSubscribeOptionsSystem = mqttFactory.CreateSubscribeOptionsBuilder()
            .WithTopicFilter(f => { f.WithTopic("$SYS/broker/connection/#"); })
            .Build();

        MqttClientSubscribeResult? subscribeResultGeneral = null;
        try
        {
            // On failure the error is logged and null is returned.
            subscribeResultGeneral = await _mqttClient.SubscribeAsync(mqttSubscribeOptionsGeneral, CancellationToken.None);

            _logger.LogInformation("SubscribeAsync -> SubscribeResult - {subscribeResult}", subscribeResultGeneral);
            if (subscribeToSys)
            {
                var subscribeResultSystem = await _mqttClient.SubscribeAsync(mqttSubscribeOptionsSystem, CancellationToken.None);
                _logger.LogInformation("SubscribeAsync -> SubscribeResultSystem - {subscribeResultSystem}", subscribeResultSystem);
            }
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Failed To Subscribe {exceptionMessage}", exception.Message);
        }

        return subscribeResultGeneral;
    }
    
    
    /// <summary>
    /// Validates if the MQTT message should be processed.
    /// Filters out retained messages, invalid topics, and other non-processable messages.
    /// </summary>
    /// <param name="mqttMessage">The MQTT message to validate</param>
    /// <returns>True if the message should be processed, false otherwise</returns>
    private bool IsMessageValid(MTMqttMessage mqttMessage)
    {
        // Filter out retained messages (stale data from broker)
        if (mqttMessage.Retain) return false;

        // Skip acknowledgment messages (unit_token_id is "ack" instead of a GUID)
        if (mqttMessage.UnitTokenId == "ack") return false;

        // Skip system update messages
        if (mqttMessage.XtrTopicPart1 == "system_update") return false;

        // Skip screenshot messages
        if (mqttMessage.XtrTopicPart1 == "screenshot") return false;

        // Filter out invalid topic message (not following standard MT topic format)
        if (!mqttMessage.IsValidTopic) return false;

        // Only process messages with valid vehicle ID and payload
        return !mqttMessage.VehicleId.Equals("0") && !string.IsNullOrEmpty(mqttMessage.PayloadJson);
    }
}
