using System.Text.RegularExpressions;
using Prireto.Evnolia.Domain.Asset;
using Prireto.Evnolia.Domain.Enumerations;

namespace Prireto.Evnolia.Services.API.Services;

/// <summary>
/// Tells which kind of product a product type stands for in a system configuration, from its alias (and, when the
/// alias tells nothing, its code): FVC (front view camera), CAM/camera, DEM, VGH, WiFi (passenger), gateway, and the
/// monitors (DPM/TFT/monitor/display/LCD) by their size in inches (37, 29 or 19) in the alias or code.
/// </summary>
public static partial class ProductTypeClassifier
{
    private static readonly string[] MonitorWords = ["DPM", "TFT", "MONITOR", "DISPLAY", "LCD", "INCH"];

    public static SystemProductKind Classify(string? alias, string? code)
    {
        var sizeText = $"{alias} {code}";
        var kind = ClassifyName(alias, sizeText);

        return kind != SystemProductKind.Unknown ? kind : ClassifyName(code, sizeText);
    }

    public static SystemProductKind Classify(SystemConfigurationSubColumn productType) =>
        Classify(productType.Alias, productType.Code);

    private static SystemProductKind ClassifyName(string? name, string sizeText)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return SystemProductKind.Unknown;
        }

        if (Has(name, "FVC"))
        {
            return SystemProductKind.Fvc;
        }

        if (Has(name, "CAM"))
        {
            return SystemProductKind.Cam;
        }

        if (Has(name, "DEM"))
        {
            return SystemProductKind.Dem;
        }

        if (Has(name, "VGH"))
        {
            return SystemProductKind.Vgh;
        }

        if (Has(name, "WIFI") || Has(name, "WI-FI"))
        {
            return SystemProductKind.WifiPassenger;
        }

        if (Has(name, "GATEWAY"))
        {
            return SystemProductKind.Gateway;
        }

        if (MonitorWords.Any(word => Has(name, word)))
        {
            return MonitorSize().Match(sizeText).Value switch
            {
                "37" => SystemProductKind.Monitor37,
                "29" => SystemProductKind.Monitor29,
                "19" => SystemProductKind.Monitor19,
                _ => SystemProductKind.Unknown
            };
        }

        return SystemProductKind.Unknown;
    }

    private static bool Has(string name, string word) => name.Contains(word, StringComparison.InvariantCultureIgnoreCase);

    // 37, 29 or 19 standing alone as a number (e.g. "DPM-29", "TFT 37", "19inch"), not inside a longer number.
    [GeneratedRegex(@"(?<!\d)(37|29|19)(?!\d)")]
    private static partial Regex MonitorSize();
}
