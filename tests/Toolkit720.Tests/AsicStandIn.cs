using System.Net.Sockets;
using System.Text.Json;

namespace Toolkit720.Tests;

/// <summary>
/// Finds the ASIC stand-in (stubs/asic) that stubs/asic/netns.sh starts: its devices are read from
/// the file named by T720ASIC_DEVICES, the setting the script reads too, else from the repository's
/// stubs/asic/devices.json. A device that does not answer fails the test that asked for it.
/// </summary>
internal sealed record AsicStandIn(string Address, string Kind, string Password, string WebUser, string WebPassword)
{
    private static readonly Lazy<AsicStandIn[]> Devices = new(Load);

    /// <summary>The first device of a kind (managed, hydro, stock, silent) that matches.</summary>
    public static AsicStandIn Find(string kind, Func<JsonElement, bool>? where = null)
    {
        AsicStandIn device = Devices.Value.FirstOrDefault(d => d.Kind == kind && (where?.Invoke(d.Config) ?? true))
            ?? throw new InvalidOperationException($"The ASIC stand-in's device list has no {kind} device.");
        if (kind != "silent" && !Answers(device.Address))
            throw new InvalidOperationException($"The ASIC stand-in does not answer at {device.Address}: run stubs/asic/netns.sh up before the tests.");
        return device;
    }

    private JsonElement Config { get; init; }

    /// <summary>A JSON reply on TCP 4028, not just a connection, which something else on the route may take.</summary>
    private static bool Answers(string address)
    {
        try
        {
            using var client = new TcpClient { ReceiveTimeout = 2000, SendTimeout = 2000 };
            if (!client.ConnectAsync(address, 4028).Wait(TimeSpan.FromSeconds(2))) return false;
            byte[] request = System.Text.Encoding.ASCII.GetBytes("{\"command\":\"version\"}");
            client.GetStream().Write(request, 0, request.Length);
            byte[] reply = new byte[1];
            return client.GetStream().Read(reply, 0, 1) == 1 && reply[0] == (byte)'{';
        }
        catch (Exception error) when (error is IOException or SocketException or AggregateException) { return false; }
    }

    private static AsicStandIn[] Load()
    {
        string? path = Environment.GetEnvironmentVariable("T720ASIC_DEVICES");
        for (var folder = new DirectoryInfo(AppContext.BaseDirectory); path == null && folder != null; folder = folder.Parent)
            if (File.Exists(Path.Combine(folder.FullName, "stubs", "asic", "devices.json")))
                path = Path.Combine(folder.FullName, "stubs", "asic", "devices.json");
        if (path == null || !File.Exists(path))
            throw new InvalidOperationException("The ASIC stand-in's device list was not found: set T720ASIC_DEVICES or run stubs/asic/netns.sh up.");
        using var document = JsonDocument.Parse(File.ReadAllText(path));
        return [.. document.RootElement.EnumerateArray().Select(d => new AsicStandIn(
            d.GetProperty("address").GetString()!, Text(d, "kind") ?? "managed", Text(d, "password") ?? "admin",
            Text(d, "web_user") ?? "root", Text(d, "web_password") ?? "root") { Config = d.Clone() })];
    }

    private static string? Text(JsonElement device, string key) => device.TryGetProperty(key, out var value) ? value.GetString() : null;
}
