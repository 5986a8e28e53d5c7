/*
 * A product in one module of a vehicle, keyed in the database by Id and also by vehicle, product
 * type and module, with one list of property values per product kind.
 */
namespace Prireto.Evnolia.DataAccess.Domain.Asset;

/// <summary>A product of a vehicle in a module, with its properties by product kind.</summary>
public class ProductDto
{
    public int Id { get; set; }
    public string VehicleId { get; set; } = string.Empty;
    public VehicleDto? Vehicle { get; set; }
    public int ProductTypeId { get; set; }
    /// <summary>
    /// Starts as null despite its non-nullable type, and holds a value only once assigned or
    /// loaded.
    /// </summary>
    public ProductTypeDto ProductType { get; set; } = null!;
    public string Module { get; set; } = string.Empty;
    public string Payload { get; set; } = string.Empty;
    public List<CpuPropertyDto> CpuProperties { get; set; } = [];
    public List<PoePropertyDto> PoeProperties { get; set; } = [];
    public List<SysPropertyDto> SysProperties { get; set; } = [];
    public List<VcgPropertyDto> VcgProperties { get; set; } = [];
    public List<CamPropertyDto> CamProperties { get; set; } = [];
    public List<DemPropertyDto> DemProperties { get; set; } = [];
    public List<DpmPropertyDto> DpmProperties { get; set; } = [];
}
