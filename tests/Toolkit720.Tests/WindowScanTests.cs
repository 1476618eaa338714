using System.Reflection;

namespace Toolkit720.Tests;

/// <summary>The window's scan, refresh, web login, groups, dashboard and closing, against the ASIC stand-in.</summary>
public class WindowScanTests
{
    private const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Instance;

    [Fact]
    public void CancelStopsTheScanAndKeepsWhatItFound()
    {
        AsicStandIn silent = AsicStandIn.Find("silent"), managed = WindowJobsTests.Device("managed");
        // A hundred addresses, most of them unused, keep the scan going long enough to cancel it.
        string last = managed.Address[..(managed.Address.LastIndexOf('.') + 1)] + "120";
        using var window = new WindowDriver(silent.Address, $"{managed.Address}-{last}");
        window.Click("scan");
        window.Until(() => window.Fleet.ContainsKey(managed.Address), "the managed device");
        window.Click("cancelScan");
        window.Until(() => window.Field<CancellationTokenSource?>("scanCancellation") == null, "the scan to stop");
        Assert.Matches(@"^Scan stopped\. Checked \d+ / 101 IPs · found: [1-9]\.$", window.Status);
        Assert.False(window.Fleet.ContainsKey(silent.Address));
    }

    [Fact]
    public async Task TheAutoRefreshMarksADeviceThatStopsAnsweringOffline()
    {
        AsicStandIn device = WindowJobsTests.Device("managed");
        using var window = new WindowDriver(device.Address);
        window.Scan(device.Address);
        using (var control = new DeviceControl())
            Assert.True((await control.ExecuteAsync(device.Address, DeviceAction.Reboot, device.Password, null, false, CancellationToken.None)).Accepted);
        // The device stays silent for a few seconds after the reboot; the refresh timer's tick comes now.
        void Tick() => window.Ui(() => typeof(System.Windows.Forms.Timer).GetMethod("OnTick", Hidden)!.Invoke(window.Field<System.Windows.Forms.Timer>("refreshTimer"), [EventArgs.Empty]));
        Tick();
        window.Until(() => WindowDriver.Property<bool>(window.Fleet[device.Address], "Offline"), "the device offline");
        window.Until(() => window.Ui(() => window.Field<Control>("refreshStatus").Text).EndsWith("· 0 / 1 ASICs online"), "the refresh result");
        // Once it is up again, a later refresh brings it back (and the next test finds it answering).
        window.Until(() => { Tick(); Thread.Sleep(500); return !WindowDriver.Property<bool>(window.Fleet[device.Address], "Offline"); }, "the device back");
    }

    [Fact]
    public void AScanReadsTheControlBoardWithTheSavedWebLoginUntilItIsRemoved()
    {
        AsicStandIn stock = WindowJobsTests.Device("stock");
        string store = Path.Combine(Path.GetTempPath(), "t720-credentials-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("TOOLKIT720_CREDENTIAL_STORE", store);
        try
        {
            using var window = new WindowDriver(stock.Address);
            window.Scan(stock.Address);
            Assert.Null(WindowDriver.Property<FleetTelemetry>(window.Fleet[stock.Address], "Live").ControlBoard);
            window.ClickCell(stock.Address, "Model").Wait();
            OpenWebLogin(window);
            window.Answer(dialog =>
            {
                TextBox[] boxes = [.. WindowDriver.All<TextBox>(dialog)];
                boxes[0].Text = stock.WebUser;
                boxes[1].Text = stock.WebPassword;
                WindowDriver.Find<Button>(dialog, b => b.Text == "Save").PerformClick();
            }, "Save");
            window.Until(() => window.Status == "Web login saved. Scan ranges again.", "the login saved");
            window.Scan(stock.Address);
            object device = window.Fleet[stock.Address];
            Assert.Equal(StockControllerReadStatus.Read, WindowDriver.Property<StockControllerReadStatus?>(device, "BoardRead"));
            Assert.Equal("AML", WindowDriver.Property<FleetTelemetry>(device, "Live").ControlBoard);

            OpenWebLogin(window);
            window.Answer(dialog => WindowDriver.Find<Button>(dialog, b => b.Text == "Remove login").PerformClick(), "Remove login");
            window.Until(() => window.Status == "Web login removed.", "the login removed");
            Assert.Null(StockWebCredentials.Load(stock.Address, WindowDriver.Property<string>(device, "Model")));
            Assert.Null(WindowDriver.Property<StockControllerReadStatus?>(window.Fleet[stock.Address], "BoardRead"));
        }
        finally
        {
            Environment.SetEnvironmentVariable("TOOLKIT720_CREDENTIAL_STORE", null);
            File.Delete(store);
        }
    }

    [Fact]
    public void TheRangesDialogMakesAGroupThatIsSavedOnClose()
    {
        AsicStandIn managed = WindowJobsTests.Device("managed");
        using var window = new WindowDriver(managed.Address);
        window.Click("scope");
        Assert.StartsWith("drasato — Ranges · Test", window.Answer(_ => { }));
        window.Click("createGroup");
        window.Answer(dialog =>
        {
            WindowDriver.Find<TextBox>(dialog).Text = "Site B";
            WindowDriver.Find<Button>(dialog, b => b.Text == "Save").PerformClick();
        }, "Save");
        window.Answer(dialog => WindowDriver.Find<Button>(dialog, b => b.Text == "Done").PerformClick(), "Done");
        window.Until(() => window.Status == "Group “Site B” selected." && !window.DialogOpen, "the new group");
        window.Click("scan");
        window.Until(() => window.Status == "Scan did not start: Enable at least one range.", "the empty group refused");

        window.Click("scope");
        window.Answer(_ => { });
        window.Click("addRange");
        window.Answer(dialog =>
        {
            window.Field<DataGridView>("ranges").EditingControl!.Text = managed.Address;
            WindowDriver.Find<Button>(dialog, b => b.Text == "Done").PerformClick();
        });
        window.Until(() => !window.DialogOpen, "the ranges dialog closed");
        window.Scan(managed.Address);
        Assert.True(window.Close());
        Assert.Equal([("Test", true), ("Site B", true)], FleetPreferences.Load().Select(g => (g.Name, g.Ranges.Any(r => r.Address == managed.Address))));
    }

    [Fact]
    public void TheAddressOpensTheDashboardAndThePanelPairsWithTheUnlockPassword()
    {
        AsicStandIn managed = WindowJobsTests.Device("managed"), hydro = WindowJobsTests.Device("hydro");
        using var window = new WindowDriver(managed.Address, hydro.Address);
        window.Scan(managed.Address, hydro.Address);
        window.ClickCell(managed.Address, "Ip").Wait();
        window.Until(() => window.Opened.Length == 1, "the dashboard");
        Assert.Equal($"http://{managed.Address}/", window.Opened[0]);

        // A wrong unlock password opens the panel for viewing only; the right one pairs it.
        foreach (var password in new[] { "not-" + hydro.Password, hydro.Password })
        {
            int opened = window.Opened.Length;
            window.ClickCell(hydro.Address, "Ip");
            window.Answer(dialog =>
            {
                WindowDriver.Find<TextBox>(dialog, box => box.UseSystemPasswordChar).Text = password;
                WindowDriver.Find<Button>(dialog, b => b.Text == "Run").PerformClick();
            });
            window.Until(() => window.Opened.Length > opened, "the panel");
        }
        Assert.Equal($"http://{hydro.Address}/", window.Opened[1]);
        Assert.Equal("The Hydro dashboard opened in view mode; settings access could not be verified.", window.Status);
        Assert.Matches($"^http://{hydro.Address.Replace(".", "\\.")}/#drasato-pair=[0-9a-f]{{64}}$", window.Opened[2]);
    }

    [Fact]
    public void ClosingIsRefusedDuringAnActionAndWaitsForAScan()
    {
        using var window = new WindowDriver(AsicStandIn.Find("silent").Address);
        SetRunningAction(window, true);
        Assert.False(window.Close(seconds: 2));
        Assert.Equal("Wait for the operation to finish before closing.", window.Status);
        SetRunningAction(window, false);

        window.Click("scan");
        window.Until(() => window.Field<CancellationTokenSource?>("scanCancellation") != null, "the scan");
        Assert.True(window.Close());
        Assert.Contains("[scan] Finished; checked=0/1; found=0; Scan stopped", File.ReadAllText(window.Log.FilePath!));
    }

    /// <summary>Clicks the selected device's web login link; the dialog it opens is answered by the caller.</summary>
    private static void OpenWebLogin(WindowDriver window) => _ = window.Later(() =>
    {
        var link = window.Field<LinkLabel>("stockWebLogin");
        Assert.True(link.Visible);
        typeof(LinkLabel).GetMethod("OnLinkClicked", Hidden)!.Invoke(link, [new LinkLabelLinkClickedEventArgs(link.Links[0])]);
    });

    private static void SetRunningAction(WindowDriver window, bool running) =>
        window.Ui(() => typeof(MainForm).GetField("runningAction", Hidden)!.SetValue(Application.OpenForms.OfType<MainForm>().Single(), running));
}
