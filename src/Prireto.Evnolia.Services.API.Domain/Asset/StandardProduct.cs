/*
 * Each product holds its ids and property groups, and every group is created empty. Two subclasses
 * add Cpu, then Ssd and Uicc, on top.
 */
namespace Prireto.Evnolia.Services.API.Domain.Asset;

public class StandardProduct
{
    public int ProductId { get; set; }
    public int ProductTypeId { get; set; }
    /// <summary>
    /// This is a property group named Id, separate from the integer ProductId and ProductTypeId.
    /// </summary>
    public ProductPropertyGroup Id { get; set; } = new();
    public ProductPropertyGroup Power { get; set; } = new();
    public ProductPropertyGroup Io { get; set; } = new();
    public ProductPropertyGroup Mcu { get; set; } = new();
}

public class StandardProductWithCpu : StandardProduct
{
    public ProductPropertyGroup Cpu { get; set; } = new();
}

public class StandardProductWithCpuAndSsd : StandardProductWithCpu
{
    public ProductPropertyGroup Ssd { get; set; } = new();
    public ProductPropertyGroup Uicc { get; set; } = new();
}
