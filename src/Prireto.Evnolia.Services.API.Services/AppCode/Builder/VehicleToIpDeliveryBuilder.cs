/*
 * Builds a vehicle-to-IP delivery from one GTFS-based or NDOV-based record, combining vehicle
 * telemetry with an internal sign message. Each entry point first calls the matching
 * VehicleToIpBuilder method to take its sign text, mode and repeat. It then fills the recording
 * time, odometer distance, vehicle type and number, route and stop request from the record itself.
 * Finally it attaches the sign message as XML extension items when the text is non-empty. A null
 * record returns null before VehicleToIpBuilder is called.
 */
using Prireto.Common.Core.Extensions;
using Prireto.Common.Core.Utils;
using Prireto.Integration.GTFS.DataAccess.Domain;
using Prireto.Integration.GTFS.DataAccess.PostgreSQL.Extensions;
using Prireto.Integration.GTFS.Domain;
using Prireto.Integration.NDOV.Domain.API;
using Prireto.Evnolia.Domain.AVMS;

namespace Prireto.Evnolia.Services.API.Services.AppCode.Builder;

public class VehicleToIpDeliveryBuilder
{
    public VehicleToIpDelivery BuildUsingGtfs(StopMonitoringDto dto)
    {
        if (dto == null) return null;

        // Only InternalSignMessage is kept from that call; the StopRequest computed there as 1 or
        // 0 is computed again below as a boolean.
        var vehicleToIpMessage = VehicleToIpBuilder.BuildVehicleToIpUsingGtfs(dto).InternalSignMessage;
        var messageToSend = new Prireto.Evnolia.Domain.AVMS.Message
        {
            Text = vehicleToIpMessage.Text,
            Mode = vehicleToIpMessage.Mode,
            Repeat = vehicleToIpMessage.Repeat,
            Speed = 3
        };

        var vehicleToIpDelivery = new VehicleToIpDelivery
        {
            Version = dto.Version,
            VehicletoIp = new VehicleToIpDeliveryVehicletoIp
            {
                RecordedAtTime = dto.RecordedAt,
                Ododistance = dto.ShapeDistTravelled.GetValueOrDefault(),
                VehicleType = dto.RouteType,
                VehicleNumber = dto.VehicleLabel,
                RouteId = dto.RouteId,
                StopRequest = dto.CurrentStatus.IsVehicleStatusEqualsTo(MTVehicleStopStatus.INCOMING_AT),
                Odospeed = dto.PositionSpeed == 0 ? DoubleExtensions.GetRandomNumber(5, 20) : dto.PositionSpeed
            }
        };

        // The sign text from VehicleToIpBuilder always starts with Approaching, so with that
        // builder the extensions are attached for every record.
        if (messageToSend.Text.Length > 0)
        {
            // The InternalSign that wraps the message is converted by MTXmlConvert.ToXmlElements,
            // and the resulting elements become the extension items.
            vehicleToIpDelivery.Extensions = new Prireto.Evnolia.Domain.AVMS.Extensions { Items = MTXmlConvert.ToXmlElements(new InternalSign { Message = messageToSend }) };
        }

        return vehicleToIpDelivery;
    }
    
    public VehicleToIpDelivery BuildUsingNdov(RawStopMonitoring dto)
    {
        if (dto == null) return null;

        var vehicleToIpMessage = VehicleToIpBuilder.BuildVehicleToIpUsingNdov(dto).InternalSignMessage;
        var messageToSend = new Prireto.Evnolia.Domain.AVMS.Message
        {
            Text = vehicleToIpMessage.Text,
            Mode = vehicleToIpMessage.Mode,
            Repeat = vehicleToIpMessage.Repeat,
            Speed = 3
        };

        var vehicleToIpDelivery = new VehicleToIpDelivery
        {
            Version = dto.Version,
            VehicletoIp = new VehicleToIpDeliveryVehicletoIp
            {
                RecordedAtTime = dto.RecordedAt,
                Ododistance = dto.ShapeDistTraveled.GetValueOrDefault(),
                VehicleType = dto.RouteType,
                VehicleNumber = dto.VehicleLabel.ToString(),
                RouteId = dto.RouteId,
                StopRequest = dto.CurrentStatus.IsVehicleStatusEqualsTo(MTVehicleStopStatus.INCOMING_AT),
                Odospeed = dto.PositionSpeed == 0 ? DoubleExtensions.GetRandomNumber(5, 20) : dto.PositionSpeed
            }
        };

        if (messageToSend.Text.Length > 0)
        {
            vehicleToIpDelivery.Extensions = new Prireto.Evnolia.Domain.AVMS.Extensions { Items = MTXmlConvert.ToXmlElements(new InternalSign { Message = messageToSend }) };
        }

        return vehicleToIpDelivery;
    }
}
