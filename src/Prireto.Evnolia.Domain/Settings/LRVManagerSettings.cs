/*
 * Connection settings for the LRV manager: base URL, credentials and a background interval.
 */
namespace Prireto.Evnolia.Domain.Settings;

public class LRVManagerSettings
{
    public int BackgroundInterval { get; set; }
    public string BaseUrl { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
}
