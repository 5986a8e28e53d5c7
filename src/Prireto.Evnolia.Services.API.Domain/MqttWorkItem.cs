namespace Prireto.Evnolia.Services.API.Domain;

/// <summary>An MQTT message queued by the listener for the process queue worker.</summary>
public abstract record MqttWorkItem;
