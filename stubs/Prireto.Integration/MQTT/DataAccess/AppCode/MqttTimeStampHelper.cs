// Stand-in for the maker's library Prireto.Integration.MQTT (not served by any registry): the device time of a payload.
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Prireto.Integration.MQTT.DataAccess.AppCode;

public static class MqttTimeStampHelper
{
    private const long MillisecondsThreshold = 100_000_000_000;

    /// <summary>
    /// The UTC time in the payload's <c>timestamp</c> field: an ISO 8601 text or a Unix time in seconds or
    /// milliseconds. Null when the payload has no readable time.
    /// </summary>
    public static DateTime? Parse(string payloadJson)
    {
        if (string.IsNullOrWhiteSpace(payloadJson))
        {
            return null;
        }

        JObject? payload;
        try
        {
            payload = JToken.Parse(payloadJson) as JObject;
        }
        catch (JsonException)
        {
            return null;
        }

        var token = payload?.GetValue("timestamp", StringComparison.OrdinalIgnoreCase);
        if (token is null)
        {
            return null;
        }

        switch (token.Type)
        {
            case JTokenType.Date:
                return ToUtc(token.Value<DateTime>());
            case JTokenType.Integer:
            case JTokenType.Float:
                return FromUnix(token.Value<double>());
        }

        var text = token.ToString();
        if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
        {
            return FromUnix(number);
        }

        return DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var parsed)
            ? parsed.UtcDateTime
            : null;
    }

    private static DateTime? FromUnix(double value)
    {
        if (value <= 0)
        {
            return null;
        }

        var milliseconds = value >= MillisecondsThreshold ? value : value * 1000;
        return DateTime.UnixEpoch.AddMilliseconds(milliseconds);
    }

    private static DateTime ToUtc(DateTime value) => value.Kind switch
    {
        DateTimeKind.Utc => value,
        DateTimeKind.Local => value.ToUniversalTime(),
        _ => DateTime.SpecifyKind(value, DateTimeKind.Utc)
    };
}
