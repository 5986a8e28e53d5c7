using System.Xml;

namespace Prireto.Evnolia.Domain.AVMS;

/// <summary>Free XML content attached to a delivery.</summary>
public class Extensions
{
    public XmlElement[] Items { get; set; } = [];
}
