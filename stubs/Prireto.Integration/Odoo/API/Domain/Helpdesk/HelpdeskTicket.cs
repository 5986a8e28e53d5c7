// Stand-in for the maker's library Prireto.Integration.Odoo (not served by any registry): a helpdesk ticket of a vehicle.
namespace Prireto.Integration.Odoo.API.Domain.Helpdesk;

public class HelpdeskTicket
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Subject { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string IncidentDescription { get; set; } = string.Empty;
    public string StatusStr { get; set; } = string.Empty;
    public string CreatedByStr { get; set; } = string.Empty;
    public string AssigneeUserIdStr { get; set; } = string.Empty;
    public DateTime? DateTimeOpened { get; set; }
    public DateTime? DateTimeClosed { get; set; }
    public DateTime? LastUpdate { get; set; }
}
