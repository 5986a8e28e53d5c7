/*
 * Fills a vehicle status view from several sources: the asset record with its devices and tickets,
 * VPN connections, GTFS real-time positions, MQTT heartbeats and campaign deployments. The
 * overload taking a Vehicle sets OperatorKey and VehicleName, and the other overloads match their
 * input against these through VehicleIdBuilder-style names. So that overload must run first, or
 * nothing will match. Device lists are built, then enriched: VPN data only updates devices already
 * present, while heartbeats append new ones.
 */
using Prireto.Common.Core.Extensions;
using Prireto.Common.DataAccess.PostgreSQL.Utils;
using Prireto.Integration.Fortigate.Domain;
using Prireto.Integration.GTFS.DataAccess.Domain;
using Prireto.Integration.GTFS.Utils;
using Prireto.Integration.MQTT.Domain;
using Prireto.Integration.Odoo.API.Domain.Helpdesk;
using Prireto.Integration.Odoo.API.Domain.Vehicle;
using Prireto.Evnolia.Domain.Campaign;
using Prireto.Evnolia.Services.API.Domain;
using System.Collections.Frozen;
using Prireto.Common.DataAccess.Domain;

namespace Prireto.Evnolia.Services.API.Services.AppCode.Extensions;

internal static class VehicleStatusInformationExtensions
{
    public static void UpdateFrom(this VehicleStatusInformation thisItem, Vehicle vehicle, string vehicleType)
    {

        thisItem.Id = vehicle.Id;
        thisItem.VehicleId = vehicle.GetVehicleKey(vehicleType);
        thisItem.VehicleName = vehicle.Name;
        thisItem.OperatorId = vehicle.OperatorId;
        thisItem.OperatorKey = vehicle.OperatorKey;
        thisItem.CommissioningDate = vehicle.CommissionDate;
        thisItem.VehicleBrand = vehicle.VehicleType;

        // ConnectedDevices is cleared, so it mirrors the vehicle's current list. Tickets are not
        // cleared, so tickets are added to whatever the item already holds.
        thisItem.ConnectedDevices.Clear();
        if(vehicle.ConnectedDevices.Count > 0 )
        {
            foreach (var connectedDevice in vehicle.ConnectedDevices)
            {
                var item = BuildConnectedDeviceStatus(connectedDevice);
                thisItem.ConnectedDevices.Add(item);
            }
        }

        if(vehicle.Tickets.Count > 0)
        {
            foreach (var ticket in vehicle.Tickets)
            {
                // Long descriptions are swapped for a fixed notice before being stored on the
                // ticket.
                var description = BuildTicketDescription(ticket.Description);

                var vehicleTicket = new VehicleTicket()
                {
                    Id = ticket.Id,
                    CreatedBy = ticket.CreatedByStr,
                    DateTimeOpened = ticket.DateTimeOpened,
                    Status = ticket.StatusStr,
                    Name = ticket.Name,
                    Subject = ticket.Subject,
                    Description = description,
                    LastUpdate = ticket.LastUpdate,
                    IncidentDescription = ticket.IncidentDescription,
                    Assignee = ticket.AssigneeUserIdStr,
                    DateTimeClosed = ticket.DateTimeClosed
                };

                thisItem.Tickets.Add(vehicleTicket);
            }
        }
    }

    private static string BuildTicketDescription(string description)
    {
        if (string.IsNullOrEmpty(description))
        {
            return string.Empty;
        }

        // The cut-off is inclusive: 499 characters pass through unchanged, while 500 or more are
        // replaced by the HTML notice.
        if (description.Length >= 500)
        {
            return "<p>Ticket description too long or contains images. Please refer to other details.<p>";
        }

        return description;
    }

    public static void UpdateFrom(this VehicleStatusInformation thisItem, IList<VPNConnection> items, string vehicleType)
    {
        var operatorKey = thisItem.OperatorKey;

        // A connection belongs to this vehicle when the name derived from its user name equals
        // VehicleName.
        var vpnConnections = items.Where(item => item.GetVehicleName(operatorKey, vehicleType) == thisItem.VehicleName).ToList();

        foreach (var vpnConnection in vpnConnections)
        {
            var deviceItem = vpnConnection.BuildDeviceItem(operatorKey);

            // Matching is by Position only. A connection whose device number has no existing
            // device is dropped, so devices must already be loaded from the Vehicle overload.
            var connectedDevice = thisItem.ConnectedDevices.FirstOrDefault(item => item.Position == deviceItem.Position);
            if (connectedDevice != null)
            {
                connectedDevice.UpdateFrom(vpnConnection);
            }
        }
    }

    public static void UpdateFrom(this VehicleStatusInformation thisItem, IReadOnlyList<VehiclePosition> items, FrozenDictionary<string, RouteDto> routes, string vehicleType)
    {
        var operatorKey = thisItem.OperatorKey;

        // Only the first position whose label produces this vehicle's name is used. If none
        // matches, GtfsInfo is left untouched.
        var vehiclePosition = items.FirstOrDefault(item => VehicleIdBuilder.BuildVehicleName(operatorKey, item.VehicleLabel, vehicleType) == thisItem.VehicleName);
        if (vehiclePosition is not null)
        {
            thisItem.UpdateFrom(vehiclePosition, routes);
        }
    }

    public static void UpdateFrom(this VehicleStatusInformation thisItem, IList<MTMqttHeartbeat> items, string vehicleType)
    {
        var operatorKey = thisItem.OperatorKey;

        // Each matching heartbeat adds a new device entry, not an update to an existing one.
        // Calling this twice, or after the Vehicle overload, can give two entries with the same
        // Position.
        var mqttHearbeats = items.Where(item => item.GetVehicleName(operatorKey, vehicleType) == thisItem.VehicleName).ToList();

        foreach (var mqttHearbeat in mqttHearbeats)
        {
            var deviceItem = mqttHearbeat.BuildDeviceItem(operatorKey);

            var connectedDevice = new ConnectedDeviceStatus()
            {
                Id = "",
                ProductName = "Unknown",
                IsMonitor = mqttHearbeat.UnitTokenId.StartsWith("mon"),
                DeviceType = mqttHearbeat.UnitTokenId.Substring(0, mqttHearbeat.UnitTokenId.IndexOf('-')),
                Position = deviceItem.Position,
                DeviceIdentifier = mqttHearbeat.UnitTokenId + "/" + mqttHearbeat.DirectionId,
                DpmSerialNo = "Unknown",
                SerialNo = "Unknown",
                ScreenSize = "",
                Resolution = ""
            };

            connectedDevice.UpdateFrom(mqttHearbeat);

            thisItem.ConnectedDevices.Add(connectedDevice);
        }

    }

    public static void UpdateFrom(this VehicleStatusInformation thisItem, IList<DeviceCampaignInfo> items)
    {
        // Rows are sorted by device name as plain strings, so "mon-10" comes before "mon-2".
        var filteredItems = items.Where(item => item.VehicleName == thisItem.VehicleName).OrderBy(item => item.DeviceName).ToList();

        // Only deployments on devices mon-1 through mon-DeviceCount are kept. With DeviceCount 3,
        // a row for "mon-4" is skipped, and with DeviceCount 0 every row is skipped.
        var deviceNames = BuildDeviceNames(thisItem.DeviceCount);

        foreach (var item in filteredItems)
        {
            if (!deviceNames.Contains(item.DeviceName))
            {
                continue;
            }

            var campaignInfo = new CampaignInfo()
            {
                DeviceName = item.DeviceName,
                Key = item.CampaignKey,
                Name = item.CampaignName,
                Priority = item.CampaignPriority,
                DeployedAt = item.DeployedAt
            };

            thisItem.CampaignInfo.Add(campaignInfo);
        }
    }

    private static IList<string> BuildDeviceNames(int deviceCount)
    {
        IList<string> names = new List<string>();
        // The numbering starts at 1, so positions line up with names such as "mon-1".
        for (var i = 1; i <= deviceCount; i++)
            names.Add(string.Format("mon-{0}", i));
        return names;
    }

    #region PRIVATE METHODS

    private static ConnectedDeviceStatus BuildConnectedDeviceStatus(ConnectedDevice connectedDevice)
    {
        var item = new ConnectedDeviceStatus()
        {
            Id = connectedDevice.Id,
            ProductName = connectedDevice.ProductName,
            IsMonitor = connectedDevice.IsMonitor,
            DeviceType = connectedDevice.DeviceType,
            Position = connectedDevice.Position,
            DeviceIdentifier = connectedDevice.DeviceIdentifier,
            Location = connectedDevice.Location,
            DpmSerialNo = connectedDevice.DpmSerialNo,
            SerialNo = connectedDevice.SerialNo,
            ScreenSize = connectedDevice.ScreenSize,
            Resolution = connectedDevice.Resolution
        };

        return item;
    }

    public static void UpdateFrom(this VehicleStatusInformation thisItem, VehiclePosition vehiclePosition, FrozenDictionary<string, RouteDto> routes)
    {
        // HasGtfsInfo is set even when the label is empty. In that case the message is stored and
        // the method returns before the route name and depot check.
        thisItem.HasGtfsInfo = true;
        thisItem.GtfsInfo = new GtfsInfo()
        {
            StopId = vehiclePosition.StopId.OrEmpty(),
            Label = vehiclePosition.VehicleLabel,
            Latitude = vehiclePosition.Location.Latitude,
            Longitude = vehiclePosition.Location.Longitude,
            TripId = vehiclePosition.TripId.OrEmpty(),
            RouteId = vehiclePosition.RouteId.OrEmpty()
        };

        if (string.IsNullOrEmpty(vehiclePosition.VehicleLabel))
        {
            thisItem.GtfsInfo.Message = "No GTFS/RT information available for this vehicle.";
            return;
        }

        // A route id missing from the dictionary leaves RouteShortName unset.
        if (routes.TryGetValue(thisItem.GtfsInfo.RouteId, out var route))
        {
            thisItem.GtfsInfo.RouteShortName = route.ShortName;
        }

        var viaDepotFences = new ViaDepotFences();
        var geoCoordinate = new MTGeoCoordinate(vehiclePosition.Location.Latitude, vehiclePosition.Location.Longitude);
        // AtDepot is only ever set to true here, never reset to false, so a stale true from an
        // earlier call stays.
        if (viaDepotFences.IsInDepot(geoCoordinate))
        {
            thisItem.GtfsInfo.AtDepot = true;
        }
    }

    #endregion
    
}
