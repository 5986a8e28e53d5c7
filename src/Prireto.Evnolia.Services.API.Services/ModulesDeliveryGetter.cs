using System.Collections.Concurrent;
using Microsoft.Extensions.Logging.Abstractions;
using Prireto.Common.Network.Domain;
using Prireto.Common.Network.Ssh;

namespace Prireto.Evnolia.Services.API.Services;

/// <summary>
/// Reads the modules a screen delivers: its MCU lists them, one a line, for <see cref="ModulesCommand"/>, over SSH at
/// the screen's address (the devices' SSH port). The addresses it could not connect to are kept until
/// <see cref="Reset"/>, for the report to name them.
/// </summary>
public static class ModulesDeliveryGetter
{
    public const string ModulesCommand = "ls /nc/modules";

    /// <summary>
    /// Used as a concurrent set (the bool is unused), since GetAsync calls run in parallel on
    /// thread-pool threads.
    /// </summary>
    private static readonly ConcurrentDictionary<string, bool> FailedAddresses = new();

    public static void Reset() => FailedAddresses.Clear();

    /// <summary>
    /// Sorted so the report lists addresses in a stable order.
    /// </summary>
    public static IList<string> GetFailedAddresses() => FailedAddresses.Keys.Order().ToList();

    /// <summary>The modules, separated by ", "; empty when the screen cannot be reached.</summary>
    public static Task<string> GetAsync(string address, string userName, string password) => Task.Run(() =>
    {
        // Runs inside Task.Run because the SSH connect and command calls block.
        var credentials = new NetworkClientCredentials { Name = "MCU", Host = address, UserName = userName, Password = password };
        var connectResponse = SshClientConnector.Connect(credentials, NullLogger.Instance);
        if (!connectResponse.IsSuccess)
        {
            // Stays recorded until Reset, even if a later call to the same address succeeds.
            FailedAddresses[address] = true;
            return string.Empty;
        }

        using var client = connectResponse.Value;
        using var command = client.RunCommand(ModulesCommand);
        // Example: "a\r\n b\n\n" becomes "a, b"; blank lines are dropped and whitespace, including
        // '\r', is trimmed.
        return string.Join(", ", command.Result.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
    });
}
