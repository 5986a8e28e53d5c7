// Stand-in for the maker's library Prireto.Integration.Odoo (not served by any registry): a vehicle as Odoo knows it, with its devices, equipment and helpdesk tickets.
using Prireto.Integration.Odoo.API.Domain.Helpdesk;

namespace Prireto.Integration.Odoo.API.Domain.Vehicle;

public class Vehicle
{
    public string Id { get; set; } = string.Empty;
    public string VehicleNo { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public int OperatorId { get; set; }
    public string OperatorKey { get; set; } = string.Empty;
    public string VehicleType { get; set; } = string.Empty;
    public string VehicleStatus { get; set; } = string.Empty;
    public DateTime? CommissionDate { get; set; }
    public int? AssetId { get; set; }
    public IList<ConnectedDevice> ConnectedDevices { get; set; } = [];
    public IList<VehicleEquipment> Equipment { get; set; } = [];
    public IList<HelpdeskTicket> Tickets { get; set; } = [];
}
