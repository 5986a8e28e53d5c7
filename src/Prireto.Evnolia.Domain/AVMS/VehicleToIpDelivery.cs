/*
 * Models a vehicle-to-IP message: a version, optional free XML extensions and an optional body
 * with Ododistance and Odospeed values, vehicle type and number, route id and a bool stop request.
 * InternalSign wraps one text message with an optional mode and integer Repeat and Speed.
 */
namespace Prireto.Evnolia.Domain.AVMS;

public class VehicleToIpDelivery
{
    public string Version { get; set; } = string.Empty;
    public VehicleToIpDeliveryVehicletoIp? VehicletoIp { get; set; }
    public Extensions? Extensions { get; set; }
}

public class VehicleToIpDeliveryVehicletoIp
{
    public DateTimeOffset RecordedAtTime { get; set; }
    public double Ododistance { get; set; }
    public string VehicleType { get; set; } = string.Empty;
    public string VehicleNumber { get; set; } = string.Empty;
    public string RouteId { get; set; } = string.Empty;
    public bool StopRequest { get; set; }
    public double Odospeed { get; set; }
}

public class InternalSign
{
    public Message Message { get; set; } = null!;
}

public class Message
{
    public string Text { get; set; } = string.Empty;
    public string? Mode { get; set; }
    public int Repeat { get; set; }
    public int Speed { get; set; }
}
