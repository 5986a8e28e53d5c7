// Stand-in for the maker's library Prireto.Common.Network (not served by any registry): whether a host answers,
// by ICMP echo (System.Net.NetworkInformation.Ping) or, when a port is given, by opening a TCP connection to it.
// A host that answers gives a success with Online true; one that does not (or cannot be tried) an error whose value has
// Online false and whose message says why.
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Prireto.Common.Core;
using Prireto.Common.Network.Domain;

namespace Prireto.Common.Network.Utils;

public static class PingHelper
{
    private const int DefaultTimeoutMilliseconds = 5000;

    /// <summary>Pings <paramref name="host"/> (ICMP echo) and waits up to 5 seconds for the answer.</summary>
    public static Response<PingResult> Execute(string host) => ExecuteWithTimeout(host, DefaultTimeoutMilliseconds);

    /// <summary>Opens a TCP connection to <paramref name="host"/>:<paramref name="port"/> within 5 seconds, then closes it.</summary>
    public static Response<PingResult> Execute(string host, int port)
    {
        if (string.IsNullOrWhiteSpace(host))
        {
            return Offline("No host given");
        }

        try
        {
            using var client = new TcpClient();
            using var cancellation = new CancellationTokenSource(DefaultTimeoutMilliseconds);
            client.ConnectAsync(host, port, cancellation.Token).AsTask().GetAwaiter().GetResult();
            return Response<PingResult>.Success(new PingResult { Online = true }, $"{host}:{port} accepts connections", nameof(Execute));
        }
        catch (OperationCanceledException)
        {
            return Offline($"{host}:{port} did not accept a connection within {DefaultTimeoutMilliseconds} ms");
        }
        catch (Exception ex) when (ex is SocketException or ArgumentException)
        {
            return Offline($"{host}:{port} refused the connection: {ex.Message}");
        }
    }

    /// <summary>Pings <paramref name="host"/> (ICMP echo) and waits up to <paramref name="timeoutMilliseconds"/> for the answer.</summary>
    public static Response<PingResult> ExecuteWithTimeout(string host, int timeoutMilliseconds)
    {
        if (string.IsNullOrWhiteSpace(host))
        {
            return Offline("No host given");
        }

        try
        {
            using var ping = new Ping();
            var reply = ping.Send(host, Math.Max(1, timeoutMilliseconds));
            return reply.Status == IPStatus.Success
                ? Response<PingResult>.Success(new PingResult { Online = true }, $"{host} answered in {reply.RoundtripTime} ms", nameof(ExecuteWithTimeout))
                : Offline($"{host} did not answer: {reply.Status}");
        }
        catch (Exception ex) when (ex is PingException or ArgumentException or InvalidOperationException)
        {
            return Offline($"Ping to {host} failed: {ex.InnerException?.Message ?? ex.Message}");
        }
    }

    private static Response<PingResult> Offline(string message) =>
        Response<PingResult>.Error(new PingResult { Online = false }, message, nameof(PingHelper));
}
