/*
 * Reads MQTT work items from a channel on a background host service, sorts each item by type into
 * an in-memory buffer, and writes each buffer to the data-access layer in batches. A reader task
 * fills the buffers and starts an early flush of heartbeats, alerts or generic messages once that
 * buffer reaches 100 entries. Separate timers flush heartbeats every 2 seconds, followed by a
 * per-vehicle sync; alerts and generic messages every 10 seconds; and device service status and
 * version rows every hour. Each buffer has a lock that guards its contents and a one-slot
 * semaphore, so only one flush of that kind runs at a time. On shutdown the loops are awaited,
 * then every buffer gets a final forced flush with its own 5-second limit.
 */
using System.Threading.Channels;
using Prireto.Common.Core.Extensions;
using Prireto.Common.Core.Utils;
using Prireto.Integration.MQTT.DataAccess.AppCode;
using Prireto.Integration.MQTT.DataAccess.Interfaces;
using Prireto.Integration.MQTT.Domain;
using Prireto.Integration.MQTT.Messages;
using Prireto.Evnolia.Services.API.Domain;
using Prireto.Evnolia.Services.API.Interfaces;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SlimMessageBus;

namespace Prireto.Evnolia.Services.API.Services;

/// <summary>
/// Hosted worker whose buffers, locks and gates live for the life of the service; Dispose releases
/// the five gates.
/// </summary>
public class ProcessQueueWorker : BackgroundService, IDisposable
{
    private readonly ILogger<ProcessQueueWorker> _logger;
    /// <summary>
    /// Only the reader side of the injected queue is kept, so this class consumes items but never
    /// writes or completes the channel.
    /// </summary>
    private readonly ChannelReader<MqttWorkItem> _reader;
    private readonly IMqttDataAccessServices _mqttDataAccessServices;
    private readonly ISyncVehicleServices _syncVehicleServices;
    private readonly IMessageBus _messageBus;

    /// <summary>
    /// Count at which the reader loop starts an immediate flush of the heartbeat, alert or generic
    /// buffer. The device status and version buffers have no such threshold and grow until the
    /// hourly tick.
    /// </summary>
    private const int BatchSize = 100;
    /// <summary>
    /// Upper bound on concurrent SyncVehicleAsync calls within one heartbeat flush.
    /// </summary>
    private const int SyncVehicleParallelism = 10;
    /// <summary>
    /// Each forced shutdown flush builds its own fresh token with this limit, so a slow buffer
    /// cannot use up the time allowed for the ones after it.
    /// </summary>
    private const int ForceFlushTimeoutSecs = 5;
    private bool _disposed;

    /// <summary>
    /// Keyed by Topic, so a newer heartbeat on the same topic replaces the older one. For example,
    /// three heartbeats on topic A and one on B leave 2 entries. Count therefore measures distinct
    /// topics, and the 100 threshold means 100 topics.
    /// </summary>
    private readonly Dictionary<string, MTMqttHeartbeat> _heartbeatBuffer = new();
    /// <summary>
    /// Unlike heartbeats, alerts are appended as a list, so every alert received is kept until the
    /// next flush.
    /// </summary>
    private readonly IList<MTMqttAlert> _alertBuffer = new List<MTMqttAlert>();
    private readonly IList<MTMqttMessage> _genericMessageBuffer = new List<MTMqttMessage>();
    private readonly IList<MTMqttDeviceServiceStatus> _deviceServiceStatusBuffer = new List<MTMqttDeviceServiceStatus>();
    private readonly IList<MTMqttDeviceVersion> _deviceVersionBuffer = new List<MTMqttDeviceVersion>();

    /// <summary>
    /// Each lock guards only its matching buffer and is held just long enough to add items or to
    /// copy and clear them; no await happens while a lock is held.
    /// </summary>
    private readonly object _heartbeatLock = new();
    private readonly object _alertLock = new();
    private readonly object _genericMessageLock = new();
    private readonly object _deviceServiceStatusLock = new();
    private readonly object _deviceVersionLock = new();

    /// <summary>
    /// One-slot gates that serialise flushes per buffer. Timer and threshold flushes try with a
    /// zero wait and skip if the gate is busy; forced flushes wait for it.
    /// </summary>
    private readonly SemaphoreSlim _heartbeatFlushGate = new(1, 1);
    private readonly SemaphoreSlim _alertFlushGate = new(1, 1);
    private readonly SemaphoreSlim _genericFlushGate = new(1, 1);
    private readonly SemaphoreSlim _deviceServiceStatusFlushGate = new(1, 1);
    private readonly SemaphoreSlim _deviceVersionFlushGate = new(1, 1);

    /// <summary>
    /// Period of the main loop in ExecuteAsync that flushes alerts and generic messages.
    /// </summary>
    private readonly TimeSpan _flushInterval = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Period of the loop that flushes device service status and device version rows.
    /// </summary>
    private readonly TimeSpan _hourlyFlushInterval = TimeSpan.FromHours(1);

    /// <summary>
    /// Resolves a typed logger from the factory and keeps the queue's reader for the consumer loop.
    /// </summary>
    public ProcessQueueWorker(
        ChannelProcessQueue<MqttWorkItem> queue,
        IMqttDataAccessServices mqttDataAccessServices,
        ISyncVehicleServices syncVehicleServices,
        IMessageBus messageBus,
        ILoggerFactory loggerFactory)
    {
        _mqttDataAccessServices = mqttDataAccessServices;
        _syncVehicleServices = syncVehicleServices;
        _messageBus = messageBus;
        _logger = loggerFactory.CreateLogger<ProcessQueueWorker>();
        _reader = queue.Reader;
    }

    /// <summary>
    /// Starts three Task.Run loops (reader, heartbeat flush, hourly flush) and runs the alert and
    /// generic flush loop on its own flow. All four share stoppingToken and stop together when it
    /// is cancelled.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Using declarations dispose these timers only when the method ends. That is after the
        // finally block has awaited the background loops, so no loop ticks on a disposed timer.
        using var flushTimer = new PeriodicTimer(_flushInterval);
        using var heartbeatTimer = new PeriodicTimer(TimeSpan.FromSeconds(2));
        using var hourlyFlushTimer = new PeriodicTimer(_hourlyFlushInterval);

        // Background Task A: Message Consumer & Deduplicator
        var readTask = Task.Run(async () =>
        {
            try
            {
                // Yields items until the channel completes or stoppingToken is cancelled.
                // Cancellation surfaces as the OperationCanceledException handled below.
                await foreach (var workItem in _reader.ReadAllAsync(stoppingToken))
                {
                    switch (workItem)
                    {
                        case HeartbeatWorkItem hbItem:
                            bool triggerHbFlush = false;
                            lock (_heartbeatLock)
                            {
                                // Indexer assignment inserts or overwrites, which is how
                                // heartbeats are deduplicated per topic.
                                _heartbeatBuffer[hbItem.Heartbeat.Topic] = hbItem.Heartbeat;
                                if (_heartbeatBuffer.Count >= BatchSize)
                                    triggerHbFlush = true;
                            }
                            // The flush starts outside the lock and is not awaited, so reading
                            // goes on. If a flush already holds the gate, this call returns at
                            // once and the items wait for the next 2-second tick.
                            if (triggerHbFlush)
                                _ = FlushHeartbeatsAsync(stoppingToken);
                            break;

                        case AlertWorkItem alertItem:
                            bool triggerAlertFlush = false;
                            lock (_alertLock)
                            {
                                _alertBuffer.Add(alertItem.Alert);
                                if (_alertBuffer.Count >= BatchSize)
                                    triggerAlertFlush = true;
                            }
                            if (triggerAlertFlush)
                                _ = FlushAlertAsync(stoppingToken);
                            break;

                        case GenericMessageWorkItem genericItem:
                            bool triggerGenericFlush = false;
                            lock (_genericMessageLock)
                            {
                                _genericMessageBuffer.Add(genericItem.Message);
                                if (_genericMessageBuffer.Count >= BatchSize)
                                    triggerGenericFlush = true;
                            }
                            if (triggerGenericFlush)
                                _ = FlushGenericMessageAsync(stoppingToken);
                            break;

                        case DeviceServiceStatusWorkItem statusItem:
                            // Parsing happens on the reader task and only buffers rows. Writing
                            // waits for the hourly loop or the shutdown flush.
                            ParseAndBufferDeviceServiceStatus(statusItem.Message);
                            break;

                        case DeviceVersionWorkItem versionItem:
                            ParseAndBufferDeviceVersion(versionItem.Message);
                            break;

                        case CctvUploadWorkItem cctvUploadItem:
                            try
                            {
                                // Awaited inside the loop, so a slow publish delays reading later
                                // items. A failure is logged for that item and the loop continues.
                                await _messageBus.Publish(cctvUploadItem.CctvUploadProgressEvent, null, null, stoppingToken);
                            }
                            catch (Exception ex) when (ex is not OperationCanceledException)
                            {
                                _logger.LogError(ex, "Error publishing the CCTV upload progress of vehicle [{vehicleId}]", cctvUploadItem.CctvUploadProgressEvent.VehicleId);
                            }
                            break;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                _logger.LogInformation("Queue reader channel iteration gracefully stopped via cancellation.");
            }
            catch (Exception ex)
            {
                // Any other exception ends the reader loop, and no further items are read from the
                // channel.
                _logger.LogCritical(ex, "Fatal exception thrown inside channel reader loop task.");
            }
        }, stoppingToken);

        // Background Task B: Periodic heartbeat flush, including the vehicle sync
        var heartbeatFlushTask = Task.Run(async () =>
        {
            try
            {
                // WaitForNextTickAsync throws on cancellation, which leaves the loop through the
                // empty catch below.
                while (await heartbeatTimer.WaitForNextTickAsync(stoppingToken))
                {
                    await FlushHeartbeatsAsync(stoppingToken);
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // FlushHeartbeatsAsync catches its own non-cancellation errors, so anything
                // reaching here ends periodic heartbeat flushing.
                _logger.LogError(ex, "Error encountered within periodic heartbeat flush loop task.");
            }
        }, stoppingToken);

        // Background Task C: Periodic hourly timer processor for Device Service Status & Versions
        var hourlyFlushTask = Task.Run(async () =>
        {
            try
            {
                while (await hourlyFlushTimer.WaitForNextTickAsync(stoppingToken))
                {
                    // Status rows are written before version rows on each tick; both skip silently
                    // if their gate is busy.
                    await FlushDeviceServiceStatusAsync(stoppingToken);
                    await FlushDeviceVersionAsync(stoppingToken);
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error encountered within periodic hourly flush loop task.");
            }
        }, stoppingToken);

        // Also keep a clean periodic flush timer locally wrapping alert and message flush commands
        try
        {
            // Runs on ExecuteAsync's own flow. When it ends by cancellation or error, the finally
            // block performs shutdown.
            while (await flushTimer.WaitForNextTickAsync(stoppingToken))
            {
                await FlushAlertAsync(stoppingToken);
                await FlushGenericMessageAsync(stoppingToken);
            }
        }
        catch (OperationCanceledException)
        {
            _logger.LogInformation("Flush periodic cycles stopping. Starting cleanup flush procedures.");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error encountered within periodic main batch flush loop task.");
        }
        finally
        {
            // Wait for inner loops to exit gracefully so they cannot flush concurrently
            try
            {
                // Waits for the three loops to exit before draining. Each forced flush then waits
                // on its gate, so any flush still holding a gate finishes before the final drain
                // of that buffer.
                await Task.WhenAll(readTask, heartbeatFlushTask, hourlyFlushTask);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogError(ex, "Fault detected during execution component shutdown aggregation.");
            }

            // Finally wrapup with forced database flush using independent, bounded timeouts
            using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(ForceFlushTimeoutSecs)))
                await ForceFlushHeartbeatsAsync(timeout.Token);

            // Each remaining buffer gets a new 5-second token in turn: heartbeats, alerts, generic
            // messages, device statuses, then device versions.
            using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(ForceFlushTimeoutSecs)))
                await ForceFlushAlertAsync(timeout.Token);

            using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(ForceFlushTimeoutSecs)))
                await ForceFlushGenericMessageAsync(timeout.Token);

            using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(ForceFlushTimeoutSecs)))
                await ForceFlushDeviceServiceStatusAsync(timeout.Token);

            using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(ForceFlushTimeoutSecs)))
                await ForceFlushDeviceVersionAsync(timeout.Token);
        }
    }

    /// <summary>
    /// Moves all buffered heartbeats out under the lock, writes them with two batch upserts, then
    /// syncs each vehicle once. It returns early when the gate is busy or the buffer is empty; the
    /// finally block still releases the gate only if it was taken.
    /// </summary>
    private async Task FlushHeartbeatsAsync(CancellationToken token)
    {
        var acquired = false;
        var toFlush = new List<MTMqttHeartbeat>();
        try
        {
            // Zero timeout returns false at once when another heartbeat flush holds the gate.
            acquired = await _heartbeatFlushGate.WaitAsync(0, token);
            if (!acquired)
                return;

            lock (_heartbeatLock)
            {
                if (_heartbeatBuffer.Count == 0)
                    return;

                // The batch is copied and the buffer cleared inside the lock, so new heartbeats
                // can arrive while the database writes run. Ordering by topic gives every batch
                // the same row order.
                toFlush = _heartbeatBuffer.Values
                    .OrderBy(hb => hb.Topic)
                    .ToList();
                _heartbeatBuffer.Clear();
            }

            // Both upserts receive the whole topic-level batch before any vehicle sync starts.
            await _mqttDataAccessServices.UpsertLatestHeartbeatMessageBatchAsync(toFlush);
            await _mqttDataAccessServices.UpsertOnlinePeriodBatchAsync(toFlush);

            // Deduplicate by VehicleId (latest message wins)
            var uniqueByVehicle = toFlush
                .GroupBy(hb => hb.VehicleId)
                .Select(g => g.OrderByDescending(hb => hb.CreateDate).First())
                .ToList();

            // Vehicles reporting on several topics are synced once, with their newest heartbeat.
            // For example, topics A (CreateDate t1) and B (t2 > t1) for vehicle 7, plus topic C
            // for vehicle 9, give two syncs: vehicle 7 with B's heartbeat and vehicle 9 with C's.
            await SyncVehiclesBoundedAsync(uniqueByVehicle, token);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The copied batch is not put back into the buffer. The count is 0 if the error came
            // before the copy.
            _logger.LogError(ex, "Error flushing {count} heartbeats", toFlush.Count);
        }
        finally
        {
            if (acquired)
                _heartbeatFlushGate.Release();
        }
    }

    /// <summary>
    /// Shutdown variant of FlushHeartbeatsAsync that waits for the gate instead of skipping,
    /// bounded by the timeout token.
    /// </summary>
    private async Task ForceFlushHeartbeatsAsync(CancellationToken shutdownToken)
    {
        var acquired = false;
        var toFlush = new List<MTMqttHeartbeat>();
        try
        {
            // If the timeout fires first, this throws before acquired is set, so the finally block
            // does not release a gate it never took.
            await _heartbeatFlushGate.WaitAsync(shutdownToken);
            acquired = true;

            lock (_heartbeatLock)
            {
                if (_heartbeatBuffer.Count > 0)
                {
                    toFlush = _heartbeatBuffer.Values.OrderBy(hb => hb.Topic).ToList();
                    _heartbeatBuffer.Clear();
                }
            }

            if (toFlush.Count > 0)
            {
                await _mqttDataAccessServices.UpsertLatestHeartbeatMessageBatchAsync(toFlush);
                await _mqttDataAccessServices.UpsertOnlinePeriodBatchAsync(toFlush);
                var uniqueByVehicle = toFlush
                    .GroupBy(hb => hb.VehicleId)
                    .Select(g => g.OrderByDescending(hb => hb.CreateDate).First())
                    .ToList();

                // The same timeout token limits the vehicle syncs; SyncVehiclesBoundedAsync
                // handles its own cancellation.
                await SyncVehiclesBoundedAsync(uniqueByVehicle, shutdownToken);
            }
        }
        catch (OperationCanceledException)
        {
            _logger.LogWarning("ForceFlush for heartbeats timed out before acquiring gate or finishing database write.");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Critical database system error occurred during shutdown force-flush for heartbeats.");
        }
        finally
        {
            if (acquired)
                _heartbeatFlushGate.Release();
        }
    }

    /// <summary>
    /// Runs SyncVehicleAsync for each heartbeat with at most 10 in flight. The token stops new
    /// iterations from starting but is not passed into SyncVehicleAsync. Exceptions other than
    /// cancellation propagate to the calling flush's catch.
    /// </summary>
    private async Task SyncVehiclesBoundedAsync(IList<MTMqttHeartbeat> uniqueByVehicle, CancellationToken token)
    {
        // An empty list returns before any ParallelOptions or parallel loop is created.
        if (uniqueByVehicle.Count == 0) return;

        var parallelOptions = new ParallelOptions
        {
            MaxDegreeOfParallelism = SyncVehicleParallelism,
            CancellationToken = token
        };

        try
        {
            await Parallel.ForEachAsync(uniqueByVehicle, parallelOptions, async (hb, ct) =>
            {
                await _syncVehicleServices.SyncVehicleAsync(hb);
            });
        }
        catch (OperationCanceledException)
        {
            _logger.LogInformation(
                "SyncVehiclesBoundedAsync cancelled with [{remaining}] vehicles left unsynced.",
                uniqueByVehicle.Count);
        }
    }

    /// <summary>
    /// Same gate-and-swap pattern as heartbeats, but with a single batch upsert and no per-vehicle
    /// step.
    /// </summary>
    private async Task FlushAlertAsync(CancellationToken token)
    {
        var acquired = false;
        var toFlush = new List<MTMqttAlert>();
        try
        {
            acquired = await _alertFlushGate.WaitAsync(0, token);
            if (!acquired)
                return;

            lock (_alertLock)
            {
                if (_alertBuffer.Count == 0)
                    return;

                // Copied in topic order. Alerts with the same topic are all kept, since the buffer
                // is a plain list.
                toFlush = _alertBuffer
                    .OrderBy(alert => alert.Topic)
                    .ToList();
                _alertBuffer.Clear();
            }

            await _mqttDataAccessServices.UpsertLatestAlertMessageBatchAsync(toFlush);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "Error flushing {count} alerts", toFlush.Count);
        }
        finally
        {
            if (acquired)
                _alertFlushGate.Release();
        }
    }

    /// <summary>
    /// Shutdown variant that waits for the alert gate under the timeout token; a timeout is logged
    /// as a warning and the remaining alerts are not written.
    /// </summary>
    private async Task ForceFlushAlertAsync(CancellationToken shutdownToken)
    {
        var acquired = false;
        var toFlush = new List<MTMqttAlert>();
        try
        {
            await _alertFlushGate.WaitAsync(shutdownToken);
            acquired = true;

            lock (_alertLock)
            {
                if (_alertBuffer.Count > 0)
                {
                    toFlush = _alertBuffer.OrderBy(alert => alert.Topic).ToList();
                    _alertBuffer.Clear();
                }
            }

            if (toFlush.Count > 0)
            {
                await _mqttDataAccessServices.UpsertLatestAlertMessageBatchAsync(toFlush);
            }
        }
        catch (OperationCanceledException)
        {
            _logger.LogWarning("ForceFlush for alerts timed out during application shutdown.");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Critical system error occurred during shutdown force-flush for alerts.");
        }
        finally
        {
            if (acquired)
                _alertFlushGate.Release();
        }
    }

    /// <summary>
    /// Swaps out the generic message buffer and saves it with SaveMessagesBatchAsync, skipping if
    /// the gate is busy or nothing is buffered.
    /// </summary>
    private async Task FlushGenericMessageAsync(CancellationToken token)
    {
        var acquired = false;
        var toFlush = new List<MTMqttMessage>();
        try
        {
            acquired = await _genericFlushGate.WaitAsync(0, token);
            if (!acquired)
                return;

            lock (_genericMessageLock)
            {
                if (_genericMessageBuffer.Count == 0)
                    return;

                toFlush = _genericMessageBuffer
                    .OrderBy(msg => msg.Topic)
                    .ToList();
                _genericMessageBuffer.Clear();
            }

            await _mqttDataAccessServices.SaveMessagesBatchAsync(toFlush);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "Error flushing {count} generic MQTT messages", toFlush.Count);
        }
        finally
        {
            if (acquired)
                _genericFlushGate.Release();
        }
    }

    /// <summary>
    /// Shutdown variant for generic messages, with the same wait, timeout and release rules as the
    /// other forced flushes.
    /// </summary>
    private async Task ForceFlushGenericMessageAsync(CancellationToken shutdownToken)
    {
        var acquired = false;
        var toFlush = new List<MTMqttMessage>();
        try
        {
            await _genericFlushGate.WaitAsync(shutdownToken);
            acquired = true;

            lock (_genericMessageLock)
            {
                if (_genericMessageBuffer.Count > 0)
                {
                    toFlush = _genericMessageBuffer.OrderBy(msg => msg.Topic).ToList();
                    _genericMessageBuffer.Clear();
                }
            }

            if (toFlush.Count > 0)
            {
                await _mqttDataAccessServices.SaveMessagesBatchAsync(toFlush);
            }
        }
        catch (OperationCanceledException)
        {
            _logger.LogWarning("ForceFlush for generic messages timed out during application shutdown.");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Critical system error occurred during shutdown force-flush for generic messages.");
        }
        finally
        {
            if (acquired)
                _genericFlushGate.Release();
        }
    }

    /// <summary>
    /// Expects a JSON object with a "services" array and buffers one row per element that has a
    /// non-empty "name". For example, {"services":[{"name":"a","status":"up"},{"status":"x"}]} adds
    /// one row for "a", with version set to the empty string, and skips the nameless element. A
    /// missing or empty array adds nothing.
    /// </summary>
    private void ParseAndBufferDeviceServiceStatus(MTMqttMessage message)
    {
        try
        {
            var payload = MTJsonConvert.DeserializeObject<JObject>(message.PayloadJson, "ProcessQueueWorker.ParseDeviceServiceStatus");
            if (payload?["services"] is not JArray servicesArray || servicesArray.Count == 0)
                return;

            // Prefers the timestamp parsed from the payload and falls back to the message's
            // CreateDate when that returns null.
            var deviceTime = MqttTimeStampHelper.Parse(message.PayloadJson) ?? message.CreateDate;

            // The lock covers the whole loop, so a flush never sees only part of one message's
            // rows.
            lock (_deviceServiceStatusLock)
            {
                foreach (var service in servicesArray)
                {
                    var name = service["name"]?.ToString() ?? string.Empty;
                    var status = service["status"]?.ToString() ?? string.Empty;
                    var version = service["version"]?.ToString() ?? string.Empty;

                    if (!string.IsNullOrEmpty(name))
                    {
                        var statusItem = new MTMqttDeviceServiceStatus
                        (
                            message,
                            name,
                            status,
                            version,
                            service.ToString(Formatting.None),
                            deviceTime
                        );
                        // Each row also stores the element's compact JSON alongside the extracted
                        // fields.
                        _deviceServiceStatusBuffer.Add(statusItem);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // A parse failure drops this message with a warning, and the reader loop carries on
            // with the next item.
            _logger.LogWarning(ex, "Failed to parse device service status payload from topic [{topic}]", message.Topic);
        }
    }

    /// <summary>
    /// Same pattern as the service status parser, but reads the "versions" array and copies the
    /// message's identifying fields into each row one by one.
    /// </summary>
    private void ParseAndBufferDeviceVersion(MTMqttMessage message)
    {
        try
        {
            var payload = MTJsonConvert.DeserializeObject<JObject>(message.PayloadJson, "ProcessQueueWorker.ParseDeviceVersion");
            if (payload?["versions"] is not JArray versionsArray || versionsArray.Count == 0)
                return;

            var deviceTime = MqttTimeStampHelper.Parse(message.PayloadJson) ?? message.CreateDate;

            lock (_deviceVersionLock)
            {
                foreach (var componentObj in versionsArray)
                {
                    var name = componentObj["name"]?.ToString() ?? string.Empty;
                    var version = componentObj["version"]?.ToString() ?? string.Empty;

                    if (!string.IsNullOrEmpty(name))
                    {
                        var versionItem = new MTMqttDeviceVersion
                        (
                            message.Topic,
                            message.ParentId,
                            message.OperatorId,
                            message.VehicleId,
                            message.UnitTokenId,
                            message.DirectionId,
                            name,
                            version,
                            componentObj.ToString(Formatting.None),
                            deviceTime,
                            message.TimeStampTz,
                            message.CreateDate
                        );
                        _deviceVersionBuffer.Add(versionItem);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to parse device version payload from topic [{topic}]", message.Topic);
        }
    }

    /// <summary>
    /// Hourly writer for service status rows. Rows are not deduplicated, so every report buffered
    /// during the hour is sent, ordered by VehicleId, UnitTokenId, then ServiceName.
    /// </summary>
    private async Task FlushDeviceServiceStatusAsync(CancellationToken token)
    {
        var acquired = false;
        var toFlush = new List<MTMqttDeviceServiceStatus>();
        try
        {
            acquired = await _deviceServiceStatusFlushGate.WaitAsync(0, token);
            if (!acquired) return;

            lock (_deviceServiceStatusLock)
            {
                if (_deviceServiceStatusBuffer.Count == 0) return;
                toFlush = _deviceServiceStatusBuffer
                    .OrderBy(s => s.VehicleId)
                    .ThenBy(s => s.UnitTokenId)
                    .ThenBy(s => s.ServiceName)
                    .ToList();
                _deviceServiceStatusBuffer.Clear();
            }

            await _mqttDataAccessServices.UpsertDeviceServiceStatusBatchAsync(toFlush);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "Error flushing {count} device service statuses", toFlush.Count);
        }
        finally
        {
            if (acquired)
                _deviceServiceStatusFlushGate.Release();
        }
    }

    /// <summary>
    /// Shutdown variant that waits for the status gate under the timeout token and writes whatever
    /// is left.
    /// </summary>
    private async Task ForceFlushDeviceServiceStatusAsync(CancellationToken shutdownToken)
    {
        var acquired = false;
        var toFlush = new List<MTMqttDeviceServiceStatus>();
        try
        {
            await _deviceServiceStatusFlushGate.WaitAsync(shutdownToken);
            acquired = true;

            lock (_deviceServiceStatusLock)
            {
                if (_deviceServiceStatusBuffer.Count > 0)
                {
                    toFlush = _deviceServiceStatusBuffer.OrderBy(s => s.VehicleId).ThenBy(s => s.UnitTokenId).ThenBy(s => s.ServiceName).ToList();
                    _deviceServiceStatusBuffer.Clear();
                }
            }

            if (toFlush.Count > 0)
                await _mqttDataAccessServices.UpsertDeviceServiceStatusBatchAsync(toFlush);
        }
        catch (OperationCanceledException)
        {
            _logger.LogWarning("ForceFlush for device service statuses timed out during application shutdown.");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Critical system error occurred during shutdown force-flush for device service statuses.");
        }
        finally
        {
            if (acquired)
                _deviceServiceStatusFlushGate.Release();
        }
    }

    /// <summary>
    /// Hourly writer for device version rows, ordered by VehicleId, UnitTokenId, then
    /// ComponentName; as with statuses, repeated reports are not merged here.
    /// </summary>
    private async Task FlushDeviceVersionAsync(CancellationToken token)
    {
        var acquired = false;
        var toFlush = new List<MTMqttDeviceVersion>();
        try
        {
            acquired = await _deviceVersionFlushGate.WaitAsync(0, token);
            if (!acquired) return;

            lock (_deviceVersionLock)
            {
                if (_deviceVersionBuffer.Count == 0) return;
                toFlush = _deviceVersionBuffer
                    .OrderBy(v => v.VehicleId)
                    .ThenBy(v => v.UnitTokenId)
                    .ThenBy(v => v.ComponentName)
                    .ToList();
                _deviceVersionBuffer.Clear();
            }

            await _mqttDataAccessServices.UpsertDeviceVersionBatchAsync(toFlush);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "Error flushing {count} device versions", toFlush.Count);
        }
        finally
        {
            if (acquired)
                _deviceVersionFlushGate.Release();
        }
    }

    /// <summary>
    /// Final drain of device version rows, bounded by its own timeout token; any failure is logged
    /// and not rethrown.
    /// </summary>
    private async Task ForceFlushDeviceVersionAsync(CancellationToken shutdownToken)
    {
        var acquired = false;
        var toFlush = new List<MTMqttDeviceVersion>();
        try
        {
            await _deviceVersionFlushGate.WaitAsync(shutdownToken);
            acquired = true;

            lock (_deviceVersionLock)
            {
                if (_deviceVersionBuffer.Count > 0)
                {
                    toFlush = _deviceVersionBuffer.OrderBy(v => v.VehicleId).ThenBy(v => v.UnitTokenId).ThenBy(v => v.ComponentName).ToList();
                    _deviceVersionBuffer.Clear();
                }
            }

            if (toFlush.Count > 0)
                await _mqttDataAccessServices.UpsertDeviceVersionBatchAsync(toFlush);
        }
        catch (OperationCanceledException)
        {
            _logger.LogWarning("ForceFlush for device versions timed out during application shutdown.");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Critical system error occurred during shutdown force-flush for device versions.");
        }
        finally
        {
            if (acquired)
                _deviceVersionFlushGate.Release();
        }
    }

    /// <summary>
    /// Disposes the five gates once, guarded by _disposed; base.Dispose runs on every call.
    /// </summary>
    public override void Dispose()
    {
        if (!_disposed)
        {
            _heartbeatFlushGate.Dispose();
            _alertFlushGate.Dispose();
            _genericFlushGate.Dispose();
            _deviceServiceStatusFlushGate.Dispose();
            _deviceVersionFlushGate.Dispose();
            _disposed = true;
        }
        base.Dispose();
        GC.SuppressFinalize(this);
    }
}
