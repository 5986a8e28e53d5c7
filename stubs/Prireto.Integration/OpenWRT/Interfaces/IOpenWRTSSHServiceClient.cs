// Stand-in for the maker's library Prireto.Integration.OpenWRT (not served by any registry): shell commands on an OpenWRT router over SSH.
using Prireto.Common.Core;
using Prireto.Integration.OpenWRT.Domain;
using Renci.SshNet;

namespace Prireto.Integration.OpenWRT.Interfaces;

public interface IOpenWRTSSHServiceClient
{
    /// <summary>The login configured under <paramref name="name"/> (e.g. "DEFAULT"); null when there is none.</summary>
    OpenWRTCredentials? GetCredentials(string name);

    /// <summary>Runs <paramref name="command"/> on the connected <paramref name="client"/> and returns its output.</summary>
    Task<Response<string>> ExecuteAsync(SshClient client, string command);
}
