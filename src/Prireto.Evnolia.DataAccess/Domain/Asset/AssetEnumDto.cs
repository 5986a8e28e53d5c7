namespace Prireto.Evnolia.DataAccess.Domain.Asset;

/// <summary>An entry of the asset enumerations, by category.</summary>
public class AssetEnumDto
{
}
