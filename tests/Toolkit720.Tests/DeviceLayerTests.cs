namespace Toolkit720.Tests;

/// <summary>The device layer against the ASIC stand-in at its private addresses (AsicStandIn).</summary>
public class DeviceLayerTests
{
    private static CancellationToken Within(int seconds) => new CancellationTokenSource(TimeSpan.FromSeconds(seconds)).Token;

    [Fact]
    public async Task IdentifiesEachKindOfDeviceAsTheScanDoes()
    {
        using var control = new DeviceControl();
        DeviceProfile? managed = await control.IdentifyAsync(AsicStandIn.Find("managed").Address, Within(10));
        Assert.True(managed is { Model: "Antminer S19k Pro", CanUpdateFirmware: true, CanRestoreDirectly: true, Release: not null });
        DeviceProfile? hydro = await control.IdentifyAsync(AsicStandIn.Find("hydro").Address, Within(10));
        Assert.True(hydro is { IsHydroCandidate: true, CanRestoreHydro: true, CanPairHydroPanel: true });

        // Stock firmware has no managed identity; its 4028 version names the stock target.
        string stock = AsicStandIn.Find("stock").Address;
        Assert.Null(await control.IdentifyAsync(stock, Within(10)));
        Miner? stockTelemetry = await MinerProtocol.ReadOnlyAsync(stock, 1100, Within(10));
        Assert.Equal(FirmwareTarget.S19kProAmlNand, FirmwareReadback.ReadStockTarget(stockTelemetry?.Raw));

        string silent = AsicStandIn.Find("silent").Address;
        Assert.Null(await control.IdentifyAsync(silent, Within(10)));
        Assert.Null(await MinerProtocol.ReadOnlyAsync(silent, 1100, Within(10)));
        // A cancelled scan ends its probes at once, also those cancelled while they connect.
        for (int attempt = 0; attempt < 20; attempt++)
        {
            using var cancel = new CancellationTokenSource();
            Task probes = Task.WhenAll(control.IdentifyAsync(silent, cancel.Token), MinerProtocol.ReadOnlyAsync(silent, 1100, cancel.Token));
            cancel.Cancel();
            Assert.Same(probes, await Task.WhenAny(probes, Task.Delay(3000)));
        }
    }

    [Fact]
    public async Task MergesThe4028ReadWithTheHttpTelemetry()
    {
        string ip = AsicStandIn.Find("managed").Address;
        Miner? tcp = await MinerProtocol.ReadOnlyAsync(ip, 1100, Within(10));
        Assert.NotNull(tcp);
        using var reader = new FleetTelemetryReader();
        Miner merged = await reader.MergeAsync(ip, tcp, hasCompatibleHttpProfile: true, Within(10));
        Assert.Equal("Antminer S19k Pro", merged.Model);
        Assert.True(merged.Live.CurrentThs > 0);
        Assert.EndsWith(" TH/s", merged.Hashrate);
        Assert.True(merged.Live is { PcbTempMax: > 0, ChipTempMax: > 0, BoardCount: > 0 });
        Assert.NotEmpty(merged.Live.Fans);
        Assert.All(merged.Live.Fans, fan => Assert.True(fan.Rpm > 0));
        Assert.Contains(merged.Live.Pools, pool => pool.Active == true && pool.Url!.StartsWith("stratum+tcp://"));
    }

    [Fact]
    public async Task SignsInToStockFirmwareWithDigest()
    {
        AsicStandIn device = AsicStandIn.Find("stock");
        Assert.Equal(DeviceAuthenticationStatus.Accepted, await FirmwareReadback.AuthenticateStockAsync(device.Address, device.WebUser, device.WebPassword, Within(20)));
        Assert.Equal(DeviceAuthenticationStatus.Rejected, await FirmwareReadback.AuthenticateStockAsync(device.Address, device.WebUser, "not-" + device.WebPassword, Within(20)));
    }

    /// <summary>The window's web login test saves, reads and removes; here the two refusals.</summary>
    [Fact]
    public async Task TheSavedLoginIsForItsModelOnlyAndAWrongOneIsRejected()
    {
        AsicStandIn device = AsicStandIn.Find("stock");
        string store = Path.Combine(Path.GetTempPath(), "t720-credentials-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("TOOLKIT720_CREDENTIAL_STORE", store);
        try
        {
            StockWebCredentials.Save(device.Address, "Antminer S19k Pro", device.WebUser, "not-" + device.WebPassword);
            Assert.Null(StockWebCredentials.Load(device.Address, "Antminer S19 Pro"));
            var saved = StockWebCredentials.Load(device.Address, "Antminer S19k Pro")!;
            Assert.Equal(StockControllerReadStatus.Rejected, (await FleetTelemetryReader.ReadStockControllerAsync(device.Address, saved, Within(20))).Status);
        }
        finally
        {
            Environment.SetEnvironmentVariable("TOOLKIT720_CREDENTIAL_STORE", null);
            File.Delete(store);
            File.Delete(store + ".lock");
        }
    }
}
