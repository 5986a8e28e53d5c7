/*
 * AssetType is a stored asset type. AssetTypeModel is the API input; it lacks Id and Class, so the
 * caller does not set those through it.
 */
namespace Prireto.Evnolia.Services.API.Domain.Asset;

public class AssetType
{
    public int Id { get; set; }
    public string Class { get; set; } = string.Empty;
    public int ConfigId { get; set; }
    public string Type { get; set; } = string.Empty;
    public string? ShortName { get; set; }
    public string? Concession { get; set; }
}

/// <summary>An asset type as created or updated through the API.</summary>
public class AssetTypeModel
{
    public int ConfigId { get; set; }
    public string Type { get; set; } = string.Empty;
    public string? ShortName { get; set; }
    public string? Concession { get; set; }
}
