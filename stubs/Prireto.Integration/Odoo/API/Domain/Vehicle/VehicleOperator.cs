// Stand-in for the maker's library Prireto.Integration.Odoo (not served by any registry): an operator whose vehicles Odoo keeps.
namespace Prireto.Integration.Odoo.API.Domain.Vehicle;

public class VehicleOperator
{
    public int Id { get; set; }

    /// <summary>The operator's key, e.g. "VIA": the vehicles are kept in the read store under it.</summary>
    public string Key { get; set; } = string.Empty;
}
