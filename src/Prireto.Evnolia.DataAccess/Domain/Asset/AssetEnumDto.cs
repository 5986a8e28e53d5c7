namespace Prireto.Evnolia.DataAccess.Domain.Asset;

/// <summary>An entry of the asset enumerations, by category.</summary>
public class AssetEnumDto
{
    public int Id { get; set; }
    public string Category { get; set; } = string.Empty;
    public string Value { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
}
