/*
 * Groups the products of a rack. R5Product has the rack, tag, CPU, PoE, system and VCG units plus
 * camera and TFT lists, while R1Product has only the rack, tag and VCG.
 */
namespace Prireto.Evnolia.Services.API.Domain.Asset;

/// <summary>The products of the R5 rack.</summary>
public class R5Product
{
    public StandardProduct R5 { get; set; } = new();
    public StandardProduct Tag { get; set; } = new();
    /// <summary>
    /// Cpu and Vcg use the type that adds CPU, SSD and UICC groups.
    /// </summary>
    public StandardProductWithCpuAndSsd Cpu { get; set; } = new();
    public StandardProduct Poe { get; set; } = new();
    public StandardProduct Sys { get; set; } = new();
    public StandardProductWithCpuAndSsd Vcg { get; set; } = new();
    public IList<StandardProduct> Cameras { get; set; } = [];
    public IList<TftContainer> Tft { get; set; } = [];
}

/// <summary>The products of the R1 rack.</summary>
public class R1Product
{
    public StandardProduct R1 { get; set; } = new();
    public StandardProduct Tag { get; set; } = new();
    public StandardProductWithCpuAndSsd Vcg { get; set; } = new();
}
