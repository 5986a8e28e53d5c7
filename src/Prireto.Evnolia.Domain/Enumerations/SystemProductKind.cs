namespace Prireto.Evnolia.Domain.Enumerations;

/// <summary>The kind of product a product type of a system configuration stands for.</summary>
public enum SystemProductKind
{
    Unknown,
    Cam,
    Fvc,
    Camera,
    Monitor37,
    Monitor29,
    Monitor19,
    Dem,
    TFT,
    WifiPassenger,
    Gateway,
    Vgh
}
