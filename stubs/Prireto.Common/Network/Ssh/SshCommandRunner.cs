// Stand-in for the maker's library Prireto.Common.Network (not served by any registry): runs one command on a connected
// SSH.NET client, reading its output as it comes, with an overall and an idle timeout.
using System.Text;
using Microsoft.Extensions.Logging;
using Prireto.Common.Network.Domain;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace Prireto.Common.Network.Ssh;

public static class SshCommandRunner
{
    /// <summary>
    /// Runs <paramref name="commandText"/> (in <paramref name="workingDirectory"/> when given). Success when it exits with 0;
    /// Content is its standard output, Message its standard error (or the exit status) when it fails. A command that runs
    /// longer than <paramref name="timeoutSeconds"/>, or prints nothing for <paramref name="idleTimeoutSeconds"/>, is ended
    /// and gives Success false with no message (the callers report that as a timeout). A lost connection sets NeedsReconnect.
    /// </summary>
    public static async Task<NetworkCommandResponse> RunAsync(SshClient client, string commandText, string workingDirectory,
        int timeoutSeconds, int idleTimeoutSeconds, Action<string>? onOutput, ILogger logger)
    {
        if (string.IsNullOrWhiteSpace(commandText))
        {
            return new NetworkCommandResponse { Success = false, Message = "No shell command given" };
        }

        if (!client.IsConnected)
        {
            return new NetworkCommandResponse { Success = false, Message = "The SSH client is not connected", NeedsReconnect = true };
        }

        var fullCommand = string.IsNullOrWhiteSpace(workingDirectory)
            ? commandText
            : $"cd {QuoteIfNeeded(workingDirectory)} && {commandText}";
        var output = new StringBuilder();
        var decoder = Encoding.UTF8.GetDecoder();
        var buffer = new byte[8192];
        var chars = new char[Encoding.UTF8.GetMaxCharCount(buffer.Length)];

        using var command = client.CreateCommand(fullCommand);
        if (timeoutSeconds > 0)
        {
            command.CommandTimeout = TimeSpan.FromSeconds(timeoutSeconds);
        }

        using var cancellation = new CancellationTokenSource();
        var execution = command.ExecuteAsync(cancellation.Token);
        var idleTimedOut = false;
        try
        {
            while (true)
            {
                var read = command.OutputStream.ReadAsync(buffer, 0, buffer.Length);
                if (idleTimeoutSeconds > 0)
                {
                    var first = await Task.WhenAny(read, execution.IsCompleted ? read : execution,
                        Task.Delay(TimeSpan.FromSeconds(idleTimeoutSeconds)));
                    if (first != read && first != execution)
                    {
                        idleTimedOut = true;
                        await cancellation.CancelAsync();
                        break;
                    }
                }

                var count = await read;
                if (count == 0)
                {
                    break;
                }

                var text = new string(chars, 0, decoder.GetChars(buffer, 0, count, chars, 0));
                output.Append(text);
                onOutput?.Invoke(text);
            }

            await execution;
        }
        catch (Exception ex) when (ex is OperationCanceledException or SshOperationTimeoutException)
        {
            logger.LogWarning("Command [{command}] timed out ({reason})", commandText,
                idleTimedOut ? $"no output for {idleTimeoutSeconds} s" : $"longer than {timeoutSeconds} s");
            return new NetworkCommandResponse { Success = false, Content = output.ToString() };
        }
        catch (Exception ex) when (ex is SshConnectionException or SshException or ObjectDisposedException or InvalidOperationException)
        {
            logger.LogError("Command [{command}] lost its connection: [{errorMessage}]", commandText, ex.Message);
            return new NetworkCommandResponse { Success = false, Content = output.ToString(), Message = ex.Message, NeedsReconnect = true };
        }

        if (idleTimedOut)
        {
            return new NetworkCommandResponse { Success = false, Content = output.ToString() };
        }

        var exitStatus = command.ExitStatus ?? -1;
        if (exitStatus == 0)
        {
            return new NetworkCommandResponse { Success = true, Content = output.ToString() };
        }

        var error = command.Error.Trim();
        logger.LogWarning("Command [{command}] exited with [{exitStatus}]: [{error}]", commandText, exitStatus, error);
        return new NetworkCommandResponse
        {
            Success = false,
            Content = output.ToString(),
            Message = string.IsNullOrEmpty(error) ? $"Command exited with status {exitStatus}" : error
        };
    }

    private static string QuoteIfNeeded(string path) =>
        path.Any(char.IsWhiteSpace) || path.Contains('\'') ? "'" + path.Replace("'", "'\\''") + "'" : path;
}
