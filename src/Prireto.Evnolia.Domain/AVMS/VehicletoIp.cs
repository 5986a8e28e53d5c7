/*
 * Holds an internal sign message and a stop request, here an int, unlike the bool in
 * VehicleToIpDeliveryVehicletoIp.
 */
namespace Prireto.Evnolia.Domain.AVMS;

public class VehicletoIp
{
    public InternalSignMessage InternalSignMessage { get; set; } = null!;
    public int StopRequest { get; set; }
}

public class InternalSignMessage
{
    public double Speed { get; set; }
    public string Text { get; set; } = string.Empty;
    public string? Mode { get; set; }
    public int Repeat { get; set; }
}
