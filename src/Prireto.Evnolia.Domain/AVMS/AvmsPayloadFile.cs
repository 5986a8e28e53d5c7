using Prireto.Evnolia.Domain.Enumerations;

namespace Prireto.Evnolia.Domain.AVMS;

/// <summary>A payload file for a display: its content is built on demand, its hash projection tells whether it changed.</summary>
public class AvmsPayloadFile
{
    public string FileName { get; set; } = string.Empty;
    public AvmsPayloadCategory Category { get; set; }
    public string Description { get; set; } = string.Empty;
    public Func<MemoryStream> PayloadFactory { get; set; } = null!;
    public Func<object> HashProjection { get; set; } = null!;
}
