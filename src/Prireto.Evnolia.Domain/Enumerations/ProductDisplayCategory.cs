using System.ComponentModel;

namespace Prireto.Evnolia.Domain.Enumerations;

/// <summary>The display category of a product type; its description is stored on the product type.</summary>
public enum ProductDisplayCategory
{
    [Description("DEM")] Dem,
    [Description("DPM")] Dpm,
    [Description("Cable")] Cable,
    [Description("MNPX")] Mnpx,
    [Description("Antenna")] Antenna,
    [Description("Camera")] Camera
}
