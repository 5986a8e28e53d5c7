using System.Text.Json;
using Prireto.Common.Core.Extensions;
using Prireto.Evnolia.DataAccess.Domain.Asset;
using Prireto.Evnolia.Services.API.Domain.Asset;

namespace Prireto.Evnolia.Services.API.Services.Extensions;

/// <summary>The identity (ID group) of a product: its product type and serial number.</summary>
public static class StandardProductTypeExtensions
{
    private const string IdGroupName = "ID";

    /// <summary>Takes the product type: its id, and its product number, code and alias as ID properties.</summary>
    public static void UpdateFrom(this StandardProduct thisItem, ProductTypeDto? productType)
    {
        // A null product type leaves the product unchanged, its ID properties included.
        if (productType is null)
        {
            return;
        }

        thisItem.ProductTypeId = productType.Id;
        thisItem.SetIdProperty("product_no", "PN", productType.ProductNo.ToString());
        thisItem.SetIdProperty("code", "Code", productType.Code);
        thisItem.SetIdProperty("alias", "Alias", productType.Alias);
    }

    /// <summary>
    /// Sets the serial number ID property. With <paramref name="hasSerialNo"/> it is the rack serial of the MQTT payload
    /// (system_settings.rack-id-serial, as the vehicle detail shows it); otherwise the payload carries no serial of this product
    /// and the serial number is left empty.
    /// </summary>
    public static void UpdateSerialNo(this StandardProduct thisItem, string payload, bool hasSerialNo)
    {
        // Without a serial the property is still created or set to empty, so a stale serial does
        // not remain.
        var serialNo = hasSerialNo ? GetRackSerialNo(payload) : string.Empty;
        thisItem.SetIdProperty("serial_no", "SN", serialNo);
    }

    private static string GetRackSerialNo(string payload)
    {
        if (string.IsNullOrWhiteSpace(payload))
        {
            return string.Empty;
        }

        // Only malformed JSON is caught; it yields an empty serial rather than a failure.
        try
        {
            using var document = JsonDocument.Parse(payload);
            return document.RootElement.GetString("system_settings.rack-id-serial");
        }
        catch (JsonException)
        {
            return string.Empty;
        }
    }

    private static void SetIdProperty(this StandardProduct thisItem, string name, string label, string value)
    {
        var properties = thisItem.Id.Properties;
        // Names match case-insensitively, so repeated calls update one property instead of adding
        // a second.
        var property = properties.FirstOrDefault(x => x.Name.Equals(name, StringComparison.InvariantCultureIgnoreCase));
        if (property is null)
        {
            // New properties always go into the ID group.
            property = new ProductProperty { Name = name, Label = label, GroupName = IdGroupName };
            properties.Add(property);
        }

        property.Value = value;
    }
}
