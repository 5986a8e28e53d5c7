// Stand-in for the maker's library Prireto.Common.Network (not served by any registry): what a network command returned.
namespace Prireto.Common.Network.Domain;

public class NetworkCommandResponse
{
    public bool Success { get; set; }
    public string Content { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;

    /// <summary>The command ended the connection (e.g. the device restarts): reconnect before the next command.</summary>
    public bool NeedsReconnect { get; set; }
}
