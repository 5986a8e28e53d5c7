// Stand-in for the maker's library Prireto.Common.Network (not served by any registry): reads the X status word that a
// sub-device (an MCU) sends in its heartbeat.
// The word is a hex string of up to 16 digits (a 64-bit word, "0x" allowed), one digit per device: the last digit is
// device 0, the one before it device 1, and so on. A digit is the code of a DeviceStatusType (0 ok, 1 warning, 2 alarm,
// 3 error, 4 not available); any other code reads as not available.
using Prireto.Common.Network.Enumerations;

namespace Prireto.Common.Network.Utils;

public static class XStatusParser
{
    private const int DeviceCount = 16;

    /// <summary>The statuses in <paramref name="hex"/>; null when it is empty or not a hex word of at most 16 digits.</summary>
    public static XStatusWord? FromHexString(string? hex)
    {
        var digits = hex?.Trim() ?? string.Empty;
        if (digits.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
        {
            digits = digits[2..];
        }

        if (digits.Length == 0 || digits.Length > DeviceCount || !digits.All(char.IsAsciiHexDigit))
        {
            return null;
        }

        var statuses = new DeviceStatusType?[DeviceCount];
        for (var device = 0; device < digits.Length; device++)
        {
            var code = Convert.ToInt32(digits[digits.Length - 1 - device].ToString(), 16);
            statuses[device] = Enum.IsDefined(typeof(DeviceStatusType), code) ? (DeviceStatusType)code : DeviceStatusType.NotAvailable;
        }

        return new XStatusWord(statuses);
    }
}

/// <summary>An X status word read per device.</summary>
public class XStatusWord
{
    public XStatusWord(DeviceStatusType?[] deviceStatuses)
    {
        DeviceStatuses = deviceStatuses;
    }

    /// <summary>The status of each device by its number (16 of them); null for a device the word has no digit for.</summary>
    public DeviceStatusType?[] DeviceStatuses { get; }
}
