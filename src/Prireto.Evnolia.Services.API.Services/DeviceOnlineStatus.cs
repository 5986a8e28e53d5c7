using System;

namespace Prireto.Evnolia.Services.API.Services
{
    /// <summary>
    /// Represents the online status of a monitored device (e.g. a DEM display).
    /// </summary>
    public class DeviceOnlineStatus
    {
        /// <summary>
        /// Gets or sets the name of the device as referenced by the vehicle VPN.
        /// </summary>
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets a value indicating whether the online status of this device could be determined.
        /// <c>false</c> means the status is unknown and should be treated as a warning rather than an error.
        /// </summary>
        public bool IsKnown { get; set; } = false;

        /// <summary>
        /// Gets or sets a value indicating whether the device is online.
        /// This is the final status after applying the display's online check policy.
        /// </summary>
        public bool IsOnline { get; set; } = false;

        /// <summary>
        /// Gets or sets a value indicating whether this monitor reports an mqtt heartbeat topic. We include this for outputting warning logging. 
        /// </summary>
        public bool HasMqttHeartbeat { get; set; } = false;

        /// <summary>
        /// Gets or sets a value indicating mqtt heartbeat result, which check method to apply will be decided on runtime. 
        /// </summary>
        public bool IsOnlineMqtt { get; set; } = false;

        /// <summary>
        /// Gets or sets a value indicating the VPN online check result, which check method to apply will be decided on runtime.
        /// </summary>
        public bool IsOnlineVpn { get; set; } = false;

        /// <summary>
        /// Gets or sets a value indicating the OpenWisp online check result, which check method to apply will be decided on runtime.
        /// </summary>
        public bool IsOnlineOpenWisp { get; set; } = false;

        /// <summary>
        /// Gets or sets the UTC timestamp of when the device was last seen online.
        /// </summary>
        public DateTime? LastOnline { get; set; }

        /// <summary>
        /// Gets or sets the address of the device, if known.
        /// </summary>
        public string Address { get; set; }
    }
}
