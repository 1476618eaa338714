namespace Toolkit720.Tests;

/// <summary>The window's jobs, run from the window against the ASIC stand-in.</summary>
public class WindowJobsTests
{
    [Fact]
    public void ScanFindsTheDevicesOfTheRange()
    {
        AsicStandIn managed = Device("managed"), stock = Device("stock");
        using var window = new WindowDriver($"{managed.Address}-{stock.Address}");
        window.Scan(managed.Address, stock.Address);
        object device = window.Fleet[managed.Address];
        Assert.Equal("Antminer S19k Pro", WindowDriver.Property<string>(device, "Model"));
        Assert.NotNull(WindowDriver.Property<FleetTelemetry>(device, "Live").CurrentThs);
    }

    [Fact]
    public void LogsOpensTheSessionsLogFolder()
    {
        using var window = new WindowDriver();
        window.Click("logs");
        window.Until(() => window.Opened.Length == 1, "the log folder");
        Assert.Equal(Path.GetDirectoryName(window.Log.FilePath), window.Opened[0]);
    }

    /// <summary>The stand-in keeps devices of each kind for the window's tests alone (hostname window-N).</summary>
    internal static AsicStandIn Device(string kind) =>
        AsicStandIn.Find(kind, d => d.TryGetProperty("hostname", out var name) && name.GetString()!.StartsWith("window-", StringComparison.Ordinal));
}
