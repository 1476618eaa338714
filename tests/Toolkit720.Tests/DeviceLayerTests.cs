using System.Text.Json;

namespace Toolkit720.Tests;

/// <summary>The device layer against the ASIC stand-in at its private addresses (AsicStandIn).</summary>
public class DeviceLayerTests
{
    /// <summary>The managed device without api_profile, the one that the restore test turns to stock.</summary>
    private static readonly Func<JsonElement, bool> Compatible = d => d.TryGetProperty("profiled", out var profiled) && profiled.ValueKind == JsonValueKind.False;

    private static CancellationToken Within(int seconds) => new CancellationTokenSource(TimeSpan.FromSeconds(seconds)).Token;

    [Fact]
    public async Task IdentifiesEachKindOfDeviceAsTheScanDoes()
    {
        using var control = new DeviceControl();
        DeviceProfile? managed = await control.IdentifyAsync(AsicStandIn.Find("managed", d => !Compatible(d)).Address, Within(10));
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
        string ip = AsicStandIn.Find("managed", d => !Compatible(d)).Address;
        await UntilIdentifiedAsync(ip);
        Miner? tcp = await MinerProtocol.ReadOnlyAsync(ip, 1100, Within(10));
        Assert.NotNull(tcp);
        Assert.Equal(["version", "summary", "stats", "pools", "devs", "devdetails"], MinerProtocol.Commands);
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
    public async Task RebootAndStopMiningAreSentOnlyWithTheRightPassword()
    {
        AsicStandIn device = AsicStandIn.Find("managed", d => !Compatible(d));
        await UntilIdentifiedAsync(device.Address);
        using var control = new DeviceControl();
        DeviceCommandResult refused = await control.ExecuteAsync(device.Address, DeviceAction.StopMining, "not-" + device.Password, null, false, Within(20));
        Assert.False(refused.Accepted);
        Assert.Equal(ToolkitLanguage.T("ASIC не принял пароль."), refused.Message);

        Assert.True((await control.ExecuteAsync(device.Address, DeviceAction.StopMining, device.Password, null, false, Within(20))).Accepted);
        Assert.Equal(0, (await MinerProtocol.ReadOnlyAsync(device.Address, 1100, Within(10)))!.Live.CurrentThs);

        Assert.False((await control.ExecuteAsync(device.Address, DeviceAction.Reboot, "not-" + device.Password, null, false, Within(20))).Accepted);
        DeviceCommandResult reboot = await control.ExecuteAsync(device.Address, DeviceAction.Reboot, device.Password, null, false, Within(20));
        Assert.True(reboot.Accepted, reboot.Message);
        // The device restarts mining; later tests wait for it to answer again.
        await UntilIdentifiedAsync(device.Address);
    }

    [Fact]
    public async Task RestoresStockDirectlyAndReadsTheFactoryFirmwareBack()
    {
        // It reports its upstream version as api_compatibility.
        AsicStandIn device = AsicStandIn.Find("managed", Compatible);
        using var control = new DeviceControl();
        DeviceProfile before = await control.IdentifyAsync(device.Address, Within(10))
            ?? throw new InvalidOperationException($"{device.Address} no longer runs managed firmware: restart the ASIC stand-in (stubs/asic/netns.sh down; up).");
        Assert.True(before is { Firmware: "1.2.6", CanRestoreDirectly: true });
        Assert.Equal(DeviceAuthenticationStatus.Rejected, await control.AuthenticateRestoreAsync(device.Address, before, "not-" + device.Password, Within(20)));
        DeviceCommandResult restore = await control.RestoreMineControlAsync(device.Address, before, device.Password, Within(60));
        Assert.True(restore is { Accepted: true, NeedsReadback: true, Authentication: DeviceAuthenticationStatus.Accepted }, restore.Message);
        FirmwareReadbackResult readback = await FirmwareReadback.WaitAsync(control, device.Address, before, DeviceAction.RestoreStock, null, Within(120));
        Assert.Equal(FirmwareReadbackKind.FactoryFirmwareObserved, readback?.Kind);
    }

    [Fact]
    public async Task PairsTheHydroPanelOnlyWithTheRightPassword()
    {
        AsicStandIn device = AsicStandIn.Find("hydro");
        using var control = new DeviceControl();
        DeviceProfile profile = (await control.IdentifyAsync(device.Address, Within(10)))!;
        Assert.Equal((DeviceAuthenticationStatus.Rejected, (string?)null), await control.PairHydroPanelAsync(device.Address, profile, "not-" + device.Password, Within(20)));
        var (status, ticket) = await control.PairHydroPanelAsync(device.Address, profile, device.Password, Within(20));
        Assert.Equal(DeviceAuthenticationStatus.Accepted, status);
        Assert.Matches("^[0-9a-f]{64}$", ticket);
    }

    [Fact]
    public async Task SignsInToStockFirmwareWithDigest()
    {
        AsicStandIn device = AsicStandIn.Find("stock");
        Assert.Equal(DeviceAuthenticationStatus.Accepted, await FirmwareReadback.AuthenticateStockAsync(device.Address, device.WebUser, device.WebPassword, Within(20)));
        Assert.Equal(DeviceAuthenticationStatus.Rejected, await FirmwareReadback.AuthenticateStockAsync(device.Address, device.WebUser, "not-" + device.WebPassword, Within(20)));
    }

    [Fact]
    public async Task ReadsTheControlBoardWithTheLoginSavedInTheCredentialStore()
    {
        AsicStandIn device = AsicStandIn.Find("stock");
        string store = Path.Combine(Path.GetTempPath(), "t720-credentials-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("TOOLKIT720_CREDENTIAL_STORE", store);
        try
        {
            StockWebCredentials.Save(device.Address, "Antminer S19k Pro", device.WebUser, device.WebPassword);
            Assert.Null(StockWebCredentials.Load(device.Address, "Antminer S19 Pro"));
            var saved = StockWebCredentials.Load(device.Address, "Antminer S19k Pro")!;
            StockControllerRead read = await FleetTelemetryReader.ReadStockControllerAsync(device.Address, saved, Within(20));
            Assert.Equal((StockControllerReadStatus.Read, "AML"), (read.Status, read.ControlBoard));

            StockWebCredentials.Save(device.Address, "Antminer S19k Pro", device.WebUser, "not-" + device.WebPassword);
            saved = StockWebCredentials.Load(device.Address, "Antminer S19k Pro")!;
            Assert.Equal(StockControllerReadStatus.Rejected, (await FleetTelemetryReader.ReadStockControllerAsync(device.Address, saved, Within(20))).Status);
            StockWebCredentials.Delete(device.Address);
            Assert.Null(StockWebCredentials.Load(device.Address, "Antminer S19k Pro"));
        }
        finally
        {
            Environment.SetEnvironmentVariable("TOOLKIT720_CREDENTIAL_STORE", null);
            File.Delete(store);
            File.Delete(store + ".lock");
        }
    }

    private static async Task UntilIdentifiedAsync(string ip)
    {
        using var control = new DeviceControl();
        for (int attempt = 0; attempt < 30 && await control.IdentifyAsync(ip, Within(10)) == null; attempt++)
            await Task.Delay(500);
    }
}
