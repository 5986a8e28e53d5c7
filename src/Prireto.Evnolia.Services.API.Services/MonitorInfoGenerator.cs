/*
 * Turns a vehicle's online status into report entries, one per monitor in the status's order, with
 * the known and online flags turned into text. When a monitor carries no address of its own,
 * GenerateMonitorInfoList asks FindDemIpAddress to look one up in the optional dictionary.
 */
using Prireto.Evnolia.Services.API.Domain.Asset;
using System.Collections.Generic;
using Prireto.Evnolia.Services.API.Services.Utils;

namespace Prireto.Evnolia.Services.API.Services
{
    public static class MonitorInfoGenerator
    {
        public static IList<MonitorInfo> GenerateMonitorInfoList(this VehicleOnlineStatus status, IDictionary<string, string> demIpAddressDict = null)
        {
            var monitorsAvailability = new List<MonitorInfo>(status.Monitors.Count);
            foreach (var monitor in status.Monitors)
            {
                // IsKnown is checked first, so an unknown monitor reports "UNKNOWN" even when
                // IsOnline is true. The address falls back from the monitor, to the lookup, to
                // "UNKNOWN". A missing LastOnline becomes DateTime.MinValue.
                var monitorAvailability = new MonitorInfo()
                {
                    ParentVehicleNo = status.VehicleNo,
                    Name = monitor.Name,
                    IsOnline = !monitor.IsKnown ? "UNKNOWN" : monitor.IsOnline ? "ONLINE" : "OFFLINE",
                    Address = monitor.Address ?? FindDemIpAddress(demIpAddressDict, status.VehicleNo, monitor.Name) ?? "UNKNOWN",
                    LastOnline = monitor.LastOnline.GetValueOrDefault(),

                    // for IOT testing add following boolean as production has nothing changed, we just need to setup monitoring to expose number of results from each one.
                    IsOnlineMqtt = monitor.IsOnlineMqtt,
                    IsOnlineVpn = monitor.IsOnlineVpn,
                    IsOnlineOpenWisp = monitor.IsOnlineOpenWisp,
                };

                monitorsAvailability.Add(monitorAvailability);
            }

            return monitorsAvailability;
        }

        private static string FindDemIpAddress(IDictionary<string, string> demIpAddressDict, string vehicleNo, string monitorName)
        {
            if (demIpAddressDict == null)
                return null;

            // The key is the vehicle number plus the text after the last '-' in the monitor name,
            // so vehicle "12" with monitor "dem-front" looks up "12-front". A name with no '-'
            // gives -1 + 1 = 0, so the whole name is used.
            var displayMonitorSuffix = monitorName[(monitorName.LastIndexOf('-') + 1)..];
            if (!demIpAddressDict.TryGetValue($"{vehicleNo}-{displayMonitorSuffix}", out var ip))
                return null;

            return ip;
        }
    }
}
