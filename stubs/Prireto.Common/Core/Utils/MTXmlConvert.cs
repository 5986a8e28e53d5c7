// Stand-in for the maker's library Prireto.Common.Core (not served by any registry): objects as XML elements,
// for the free-form extension parts of XML messages.
using System.Collections;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml;
using System.Xml.Serialization;

namespace Prireto.Common.Core.Utils;

public static class MTXmlConvert
{
    /// <summary>An anonymous object gives one element per property; any other object gives one element holding it
    /// (serialized by XmlSerializer, named after its type). Lists become one child element "Item" per entry.</summary>
    public static XmlElement[] ToXmlElements(this object value)
    {
        var document = new XmlDocument();
        var type = value.GetType();
        if (IsAnonymous(type))
        {
            return type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Select(property => BuildElement(document, property.Name, property.GetValue(value)))
                .ToArray();
        }

        var serializer = new XmlSerializer(type);
        var navigator = document.CreateNavigator()!;
        using (var writer = navigator.AppendChild())
        {
            var namespaces = new XmlSerializerNamespaces();
            namespaces.Add(string.Empty, string.Empty);
            serializer.Serialize(writer, value, namespaces);
        }

        return [document.DocumentElement!];
    }

    private static XmlElement BuildElement(XmlDocument document, string name, object? value)
    {
        var element = document.CreateElement(name);
        switch (value)
        {
            case null:
                break;
            case string or char or Guid or Enum:
                element.InnerText = value.ToString() ?? string.Empty;
                break;
            case bool flag:
                element.InnerText = flag ? "true" : "false";
                break;
            case DateTime date:
                element.InnerText = XmlConvert.ToString(date, XmlDateTimeSerializationMode.RoundtripKind);
                break;
            case DateTimeOffset date:
                element.InnerText = XmlConvert.ToString(date);
                break;
            case IFormattable number when value.GetType().IsPrimitive || value is decimal:
                element.InnerText = number.ToString(null, CultureInfo.InvariantCulture);
                break;
            case IEnumerable items:
                foreach (var item in items)
                {
                    element.AppendChild(BuildElement(document, "Item", item));
                }

                break;
            default:
                foreach (var property in value.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
                {
                    element.AppendChild(BuildElement(document, property.Name, property.GetValue(value)));
                }

                break;
        }

        return element;
    }

    private static bool IsAnonymous(Type type) =>
        type.IsDefined(typeof(CompilerGeneratedAttribute), false) && type.Name.Contains("AnonymousType", StringComparison.Ordinal);
}
