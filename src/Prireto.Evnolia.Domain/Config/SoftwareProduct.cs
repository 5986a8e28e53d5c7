namespace Prireto.Evnolia.Domain.Config;

/// <summary>A software product that can be deployed to devices, with its versions.</summary>
public class SoftwareProduct
{
    public IList<SoftwareVersion> Versions { get; set; } = [];
}

public class SoftwareVersion
{
    public string Version { get; set; } = string.Empty;
}
