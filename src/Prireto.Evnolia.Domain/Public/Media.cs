/*
 * Media is a stored media file's record and MediaDto is its outgoing shape. The two are identical
 * except that MediaDto adds a Thumbnail.
 */
namespace Prireto.Evnolia.Domain.Public;

/// <summary>An uploaded media file (icon, picture, video); its value is the stored file name.</summary>
public class Media
{
    public long Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public string Value { get; set; } = string.Empty;
    public string? Description { get; set; }
    public long? FileSize { get; set; }
    public string? FileType { get; set; }
}

public class MediaDto
{
    public long Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public string Value { get; set; } = string.Empty;
    /// <summary>
    /// This is nullable and absent from Media, so it must be filled separately when a Media is
    /// turned into this DTO.
    /// </summary>
    public string? Thumbnail { get; set; }
    public string? Description { get; set; }
    public long? FileSize { get; set; }
    public string? FileType { get; set; }
}
