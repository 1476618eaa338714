using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Toolkit720;

/// <summary>
/// The device's JSON API on TCP 4028: one connection per command, a {"command":…} request, and a
/// JSON reply that may end in a NUL byte.
/// </summary>
public static class MinerProtocol
{
    public const int Port = 4028;
    private const int MaxReplyBytes = 1024 * 1024;

    /// <summary>The commands that only read; nothing else is ever sent in a scan.</summary>
    public static readonly IReadOnlyList<string> Commands = ["version", "summary", "stats", "pools", "devs", "devdetails"];

    /// <summary>
    /// Sends each read-only command and hands TelemetryParser one object keyed by command. A device
    /// that does not take the connection gives null; a command it refuses is left out.
    /// </summary>
    public static async Task<Miner?> ReadOnlyAsync(string ip, int timeoutMs, CancellationToken ct)
    {
        var replies = new JsonObject();
        foreach (string command in Commands)
        {
            try { replies[command] = JsonNode.Parse(await QueryAsync(ip, command, timeoutMs, ct)); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception error) when (error is SocketException or IOException or OperationCanceledException or ObjectDisposedException)
            {
                // No connection or no answer in time: the device is not there, so the rest is not asked.
                if (replies.Count == 0) return null;
            }
            catch (JsonException) { }
        }
        return replies.Count == 0 ? null : TelemetryParser.Parse(ip, replies.ToJsonString());
    }

    /// <summary>Sends one command to one private address and returns the reply's text without its trailing NULs.</summary>
    public static async Task<string> QueryAsync(string ip, string command, int timeoutMs, CancellationToken ct)
    {
        string address = Validation.Expand(ip).Single();
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(timeoutMs);
        using var client = new TcpClient();
        // Closing the socket is what ends a pending connect or read on net48.
        using (deadline.Token.Register(client.Close))
        {
            try
            {
                // Mono leaves a connect pending for good once its socket is closed, so the deadline ends the wait.
                Task connect = client.ConnectAsync(address, Port);
                if (await Task.WhenAny(connect, Task.Delay(Timeout.Infinite, deadline.Token)) != connect)
                    throw new OperationCanceledException(deadline.Token);
                await connect;
                NetworkStream stream = client.GetStream();
                // Written by hand: the serializer's first use in a process can outlast the timeout,
                // and the command names are plain words.
                byte[] request = Encoding.UTF8.GetBytes("{\"command\":\"" + command + "\"}");
                await stream.WriteAsync(request, 0, request.Length, deadline.Token);
                using var reply = new MemoryStream();
                byte[] buffer = new byte[8192];
                int read;
                while ((read = await stream.ReadAsync(buffer, 0, buffer.Length, deadline.Token)) > 0)
                {
                    if (reply.Length + read > MaxReplyBytes) throw new IOException("The reply is too long.");
                    reply.Write(buffer, 0, read);
                    if (buffer[read - 1] == 0) break;
                }
                return Encoding.UTF8.GetString(reply.ToArray()).TrimEnd('\0');
            }
            catch (Exception error) when (deadline.IsCancellationRequested && error is not OperationCanceledException)
            {
                // A socket closed by the deadline reads as a cancellation, as the callers expect.
                throw new OperationCanceledException($"{command}: no answer in {timeoutMs} ms.", error, deadline.Token);
            }
        }
    }
}
