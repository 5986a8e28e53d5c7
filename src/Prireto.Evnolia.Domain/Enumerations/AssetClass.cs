namespace Prireto.Evnolia.Domain.Enumerations;

/// <summary>The class of an asset type; compared by name with the asset type's class.</summary>
public enum AssetClass
{
}
