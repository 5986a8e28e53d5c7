namespace Prireto.Evnolia.Domain.Enumerations;

/// <summary>The display category of a product type; its description is stored on the product type.</summary>
public enum ProductDisplayCategory
{
}
