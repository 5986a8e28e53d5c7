/*
 * Carries the result of an online check for one vehicle: the combined IsOnline flag, the
 * per-source flags and presence markers, the last online time and the status of each monitor.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using Prireto.Common.Core;
using Prireto.Integration.Fortigate.Domain;
using Prireto.Integration.MQTT.Domain;
using Prireto.Integration.MQTT.Enums;
using Prireto.Integration.MQTT.Messages;
using Prireto.Integration.MQTT.Messages.Messages;

namespace Prireto.Evnolia.Services.API.Services.Utils;

public class VehicleOnlineStatus
{
    public string VehicleNo { get; set; } = string.Empty;

    public bool IsActive { get; set; }

    public bool IsOnline { get; set; }

    public bool IsOnlineMqtt { get; set; }

    public bool HasMqttHeartbeat { get; set; }

    public bool IsOnlineR5 { get; set; }

    public bool IsOnlineR1 { get; set; }

    public bool HasRouterStatus { get; set; }

    public DateTime? LastOnline { get; set; }

    public IList<DeviceOnlineStatus> Monitors { get; set; } = new List<DeviceOnlineStatus>();

    /// <summary>
    /// Counted anew from Monitors on each read, so it follows any change to that list.
    /// </summary>
    public int OnlineMonitorCount => Monitors.Count(x => x.IsOnline);
}
