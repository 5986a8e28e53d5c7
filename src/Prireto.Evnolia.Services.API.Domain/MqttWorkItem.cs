/*
 * Queue items, one record for each kind of MQTT message, all deriving from an abstract base so
 * that a consumer can switch on the runtime type.
 */
using Prireto.Integration.MQTT.Domain;
using Prireto.Integration.MQTT.Messages;

namespace Prireto.Evnolia.Services.API.Domain;

/// <summary>An MQTT message queued by the listener for the process queue worker.</summary>
public abstract record MqttWorkItem;

public record HeartbeatWorkItem(MTMqttHeartbeat Heartbeat) : MqttWorkItem;

public record AlertWorkItem(MTMqttAlert Alert) : MqttWorkItem;

public record CctvUploadWorkItem(MqttStatusCctvUploadProgressEvent CctvUploadProgressEvent) : MqttWorkItem;

/// <summary>
/// The last three records wrap the same message type; only the record type tells them apart.
/// </summary>
public record DeviceServiceStatusWorkItem(MTMqttMessage Message) : MqttWorkItem;

public record DeviceVersionWorkItem(MTMqttMessage Message) : MqttWorkItem;

public record GenericMessageWorkItem(MTMqttMessage Message) : MqttWorkItem;
