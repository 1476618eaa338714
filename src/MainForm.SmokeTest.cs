using System.Text.Json;
using System.Collections.Concurrent;

namespace Toolkit720;

sealed partial class MainForm : Form
{
    /// <summary>
    /// Steps share one form state and run in order: language, ranges, checks and demo data left by
    /// each step feed the next, so reordering breaks later assertions. The returned flags are
    /// constant and only reached when no check throws first.
    /// </summary>
    internal async Task<object> RunSmokeTest(IReadOnlyList<string> smokeUrls)
    {
        SmokeCheck(ToolkitLanguage.CurrentCode == "en" && language.Text == "English"
            && scan.Text == "Scan ranges", "English is the default language");
        // From here on, text checks expect Russian strings, such as the scan summary.
        ChangeLanguage("ru");
        Button[] expectedCommands = [reboot, stopMining, install, remove];
        SmokeCheck(ButtonsIn(Controls.Find("devicePane", true).Single())
                .ToHashSet().SetEquals(expectedCommands)
            && ButtonsIn(devices.Parent!).SequenceEqual([resetFilters])
            && ButtonsIn(this).ToHashSet().SetEquals(expectedCommands.Concat(
                [theme, scope, cancelScan, scan, logs, resetFilters
                ])), "one reboot/stop pair on the right; no dashboard, demo, problems or board buttons");
        SmokeCheck(control is null && telemetryReader is null && !persist
            && !logs.Visible && !reboot.Enabled && !stopMining.Enabled && !remove.Enabled,
            "isolated initial state");
        // Probes record each IP the transport would have contacted; an empty list is the proof
        // that nothing went on the network.
        var probes = smokeProbes ?? throw new InvalidOperationException("Smoke: no mock probe");
        ranges.Rows.Add(true, "10.44.0.1-10.44.0.3");
        ranges.Rows.Add(true, "10.44.0.3-10.44.0.4");
        ranges.Rows.Add(false, "8.8.8.8"); // disabled row in the same group is not validated
        string[] addresses = ["10.44.0.1","10.44.0.2","10.44.0.3","10.44.0.4"];
        SmokeCheck(ScanPlan.Expand(ReadRanges()).SequenceEqual(addresses), "ranges / overlap");
        // second safely-configured group
        groups.Add(new FleetGroup("Вторая площадка", [new ScanRange(true, "10.45.0.1")]));
        // Saving before switching groups is what lets the check below still find three rows in the
        // first group.
        SaveGroupRanges(); ShowGroups(0); groupPicker.SelectedIndex = 1;
        SmokeCheck(ScanPlan.Expand(ReadRanges()).Single() == "10.45.0.1", "second group selection");
        groupPicker.SelectedIndex = 0; SmokeCheck(ReadRanges().Count == 3, "first group edits retained");
        // Before any discovery the refresh must probe nothing; the 15000 ms interval is reported
        // as 15 seconds in the result.
        StartAutoRefresh();
        await refreshWork!;
        SmokeCheck(probes.IsEmpty && networkMap.VisiblePoints == 0 && refreshTimer.Interval == 15000,
            "no refresh or map placeholders before discovery");
        // RunContinuationsAsynchronously keeps SetResult from running the held scan's continuation
        // inline on this thread, so the progress checks below see the scan still in flight.
        smokeHold = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        var scanTask = ScanAsync();
        SmokeCheck(monitorProgress.Visible && monitorProgress.Maximum == addresses.Length
            && monitorProgress.Value == 0, "range scan shows actual progress total");
        smokeHold.SetResult(true);
        await scanTask;
        smokeHold = null;
        // Four addresses are probed but only one answers, giving one fleet row and one map point.
        SmokeCheck(probes.Order().SequenceEqual(addresses) && fleet.Count == 1 && devices.Rows.Count == 1
            && FindRow("10.44.0.3")?.Cells["Pcb"].Value as string == "AML"
            && result.Text.Contains("Проверено 4 / 4 IP") && !reboot.Enabled && !stopMining.Enabled
            && networkMap.MappedDevices == 1 && networkMap.VisiblePoints == 1,
            "deduplicated scan and a single map point");
        // Captured so the failed refresh below can prove an offline device keeps its last good
        // response time.
        var lastResponse = fleet["10.44.0.3"].LastResponse;
        ToggleCheck("10.44.0.3");
        probes.Clear();
        // Makes every mock probe fail, so the known device goes offline instead of disappearing.
        smokeMiss = true;
        smokeHold = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        StartAutoRefresh();
        var refreshTask = refreshWork!;
        // A second start while the first refresh is held must hand back the same task; a new task
        // here would mean overlapping refreshes.
        StartAutoRefresh();
        SmokeCheck(ReferenceEquals(refreshTask, refreshWork) && monitorProgress.Visible
            && monitorProgress.Maximum == 1
            && refreshStatus.Text.StartsWith("Автообновление:"),
            "refresh progress represents known devices and does not overlap");
        smokeHold.SetResult(true);
        await refreshWork!;
        smokeHold = null;
        SmokeCheck(fleet.Count == 1 && fleet["10.44.0.3"].Offline
            && fleet["10.44.0.3"].LastResponse == lastResponse && checkedIps.Contains("10.44.0.3")
            && networkMap.MappedDevices == 1 && probes.SequenceEqual(["10.44.0.3"]),
            "refresh probes only the discovered IP; unavailable device retains map point and selection");
        probes.Clear(); smokeMiss = false;
        StartAutoRefresh(); await refreshWork!;
        SmokeCheck(fleet.Count == 1 && !fleet["10.44.0.3"].Offline && checkedIps.Contains("10.44.0.3")
            && probes.SequenceEqual(["10.44.0.3"]), "refresh recovers known offline ASIC without an IP scan");
        // A lone public address is rejected before the scan starts, so no cancellation source or
        // probe is created.
        probes.Clear(); ranges.Rows.Clear(); ranges.Rows.Add(true, "8.8.8.8");
        await ScanAsync();
        SmokeCheck(scanCancellation is null && probes.IsEmpty && result.Text.Contains("не запущен"),
            "invalid range never opens transport");

        // Demo mode supplies 480 devices in 6 map ranges without any probe.
        ToggleDemo();
        StartAutoRefresh();
        SmokeCheck(inDemo && devices.Rows.Count == 480 && !scan.Enabled
            && mapRanges.Count == 6 && networkMap.MappedDevices == 480 && probes.IsEmpty
            && !install.Visible && !install.Enabled,
            "dense fleet and demo network isolation");
        string[] columns =["Checked","Ip","Status","Model","Pcb","Chips","Firmware","Current",
            "Average","Uptime","Temperature","Fans","Power","Efficiency","Pool1","Worker1",
            "Pool2","Worker2","Pool3","Worker3"];
        SmokeCheck(selected is { Ip: "10.64.1.13" } && remove.Enabled && reboot.Enabled && stopMining.Enabled
            && columns.SequenceEqual(devices.Columns.Cast<DataGridViewColumn>()
                .OrderBy(column => column.DisplayIndex).Select(column => column.Name)),
            "exact telemetry column order; VNISH has no update button");
        uint[] orderedIps = VisibleDevices().Select(device => IpOrder(device.Ip)).ToArray();
        SmokeCheck(orderedIps.SequenceEqual(orderedIps.Order()), "numeric IP sorting");
        var target = selected!;
        // Same zero-RPM fan reading on a Hydro and an air-cooled model: only the air-cooled one
        // warns, while 80 degrees or zero hashrate warn either way.
        var hydro = target with { Model = "Antminer S19 Hydro",
            Live = target.Live with { TempMax = 70, CurrentThs = 145, Fans = [new(1, 0, null)] } };
        var airFanStopped = hydro with { Model = "Antminer S19k Pro" };
        SmokeCheck(hydro.Status == MonitorStatus.Running && hydro.StateText == "В работе"
            && airFanStopped.Status == MonitorStatus.Warning && airFanStopped.StateText == "Стоит вент."
            && hydro with { Live = hydro.Live with { TempMax = 80 } } is { StateText: "Перегрев" }
            && hydro with { Live = hydro.Live with { CurrentThs = 0 } } is { StateText: "Нет хешрейта" },
            "Hydro fan readings do not warn, but air-cooled fan stops, temperature and dropped hashrate still warn");
        var row = FindRow(target.Ip)!;
        SmokeCheck(row.Cells["Current"].Value is double && !Equals(row.Cells["Current"].Value, row.Cells["Average"].Value)
            && row.Cells["Power"].Value is double && row.Cells["Efficiency"].Value is double
            && Equals(row.Cells["Model"].Value, "S19k Pro") && Equals(row.Cells["Pcb"].Value, "AML")
            && Equals(row.Cells["Chips"].Value, "77") && Equals(row.Cells["Pool1"].Value, target.Live.PoolAt(1)?.Url)
            && Equals(row.Cells["Worker2"].Value, target.Live.PoolAt(2)?.Worker)
            && row.Cells["Pool3"].Value is null && row.Cells["Worker3"].Value is null,
            "typed and normalized readings, independent pool and worker slots");
        HandleDeviceCellClick(row.Index, devices.Columns["Model"]!.Index);
        SmokeCheck(smokeUrls.Count == 0 && selected?.Ip == target.Ip, "selection does not navigate");
        HandleDeviceCellClick(row.Index, devices.Columns["Ip"]!.Index);
        // Only the IP cell opens a link; smokeUrls records it instead of launching a browser.
        SmokeCheck(smokeUrls.SequenceEqual(["http://" + target.Ip + "/"]), "validated IP link opens the dashboard");
        var other = fleet["10.64.1.12"];
        ToggleCheck(target.Ip);
        ToggleCheck(other.Ip);
        SortGrid(devices.Columns["Current"], null);
        var hashrates = VisibleDevices().Select(item => item.Live.CurrentThs).OfType<double>().ToArray();
        SmokeCheck(hashrates.SequenceEqual(hashrates.Order()), "typed hashrate sorting");
        search.Text = target.Live.Name;
        SmokeCheck(devices.Rows.Count == 1 && CommandTargets().Single().Ip == target.Ip
            && checkedIps.Contains(other.Ip) && selectionCount.Text.Contains("скрыто: 1")
            && reboot.Enabled && stopMining.Enabled && commandTarget.Text.Contains(target.Ip),
            "filter excludes hidden checked IP from operations");
        // Only visible rows are unchecked here: target loses its check, the hidden other IP keeps
        // it, and command targets become empty rather than falling back to the selected row.
        CheckVisible(); // header check must follow the visible rows only
        SmokeCheck(!checkedIps.Contains(target.Ip) && checkedIps.Contains(other.Ip)
            && selected?.Ip == target.Ip && CommandTargets().Length == 0 && !reboot.Enabled
            && !stopMining.Enabled && commandTarget.Text == L("Сбросьте фильтры: отметки скрыты"),
            "header checkbox only affects visible rows; hidden checks never fall back to the selected row");

        statusStrip.Controls.OfType<Button>().Single(button =>
            button.AccessibleName?.StartsWith("Внимание:", StringComparison.Ordinal) == true).PerformClick();
        SmokeCheck(devices.Rows.Count > 0 && VisibleDevices().All(device => device.Status == MonitorStatus.Warning),
            "attention filter");
        statusFilter.SelectedIndex = 5; // all issues
        SmokeCheck(devices.Rows.Count > 0 && VisibleDevices().All(IsIssue), "issue filter");
        ResetViewFilters();
        selectedRange = mapRanges[0].Key; FiltersChanged();
        // Expects 80 of the 480 demo rows to fall inside the first configured range.
        SmokeCheck(devices.Rows.Count == 80 && VisibleDevices().All(item => mapRanges[0].Contains(item.Ip)), "configured range filter");
        ResetViewFilters();
        ToggleCheck(target.Ip);
        SmokeCheck(CommandTargets().Length == 2 && CommandTargets().All(device => device.Profile is not null)
            && commandTarget.Text == F("Команды для отмеченных: {0}", 2), "explicit batch targets");
        ToggleCheck("10.64.1.1");
        SmokeCheck(!reboot.Enabled && !stopMining.Enabled && commandTarget.Text.Contains("не все доступны"),
            "mixed checked firmware cannot partially execute");
        ToggleCheck("10.64.1.1");
        await ExecuteConfirmedAsync(CommandTargets(), DeviceAction.Reboot);
        SmokeCheck(result.Text.Contains("2 из 2") && result.Text.Contains("Сетевых запросов не было"),
            "batch command dry run");
        // Both checks are cleared so the firmware steps act on one device only.
        ToggleCheck(target.Ip); ToggleCheck(other.Ip);
        await ExecuteFirmwareAsync(target, DeviceAction.RestoreStock);
        SmokeCheck(result.Text.Contains("Возврат") && result.Text.Contains("Сетевых запросов не было"),
            "factory restore demo");
        RevealDevice("10.64.1.1");
        SmokeCheck(install.Enabled && install.Visible && install.Text == "Установить прошивку"
            && !remove.Enabled && !reboot.Enabled && !stopMining.Enabled,
            "stock first install button");
        await ExecuteFirmwareAsync(selected!, DeviceAction.InstallFirmware);
        SmokeCheck(result.Text.Contains("Установка") && result.Text.Contains("Сетевых запросов не было"),
            "first install demo");

        // The fleet entry is replaced with altered copies below and put back afterwards, so later
        // steps see the original device.
        var stockDemo = selected!;
        // Without a stock target a Hydro model gets no install or remove action.
        fleet[stockDemo.Ip] = stockDemo with { Model = "Antminer S19 Pro+ Hyd.", StockTarget = null,
            Live = stockDemo.Live with { ControlBoard = "Zynq" } };
        ApplyFilters(); RevealDevice(stockDemo.Ip);
        SmokeCheck(!install.Enabled && !install.Visible && !remove.Enabled
            && !CanExecute(selected!, DeviceAction.InstallFirmware), "unidentified Hydro has no firmware actions");
        fleet[stockDemo.Ip] = fleet[stockDemo.Ip] with { StockTarget = FirmwareTarget.S19ProPlusHydroXilinxNand };
        ApplyFilters(); RevealDevice(stockDemo.Ip);
        SmokeCheck(install.Enabled && install.Visible && install.Text == "Установить прошивку"
            && !remove.Visible && CanExecute(selected!, DeviceAction.InstallFirmware),
            "Hydro uses the same stock install action as AML");
        await ExecuteFirmwareAsync(selected!, DeviceAction.InstallFirmware);
        SmokeCheck(result.Text.Contains("Установка") && result.Text.Contains("Сетевых запросов не было"),
            "Hydro standard install demo");
        // Built from the original Live with an AML board while keeping the Hydro stock target,
        // giving an incompatible controller.
        fleet[stockDemo.Ip] = fleet[stockDemo.Ip] with
            { Live = stockDemo.Live with { ControlBoard = "AML" } };
        ApplyFilters(); RevealDevice(stockDemo.Ip);
        SmokeCheck(!install.Enabled && !CanExecute(selected!, DeviceAction.InstallFirmware),
            "Hydro refuses an incompatible controller");
        fleet[stockDemo.Ip] = stockDemo; ApplyFilters();

        RevealDevice("10.64.1.9");
        SmokeCheck(!install.Enabled && !remove.Enabled && !reboot.Enabled, "offline cannot flash or reboot");
        SetTheme(true);
        SmokeCheck(BackColor.ToArgb() == MonitorPalette.Dark.Background.ToArgb()
            && devices.Rows[0].Cells["Model"].InheritedStyle.BackColor.ToArgb() == MonitorPalette.Dark.Surface.ToArgb()
            && devices.Rows[1].Cells["Model"].InheritedStyle.ForeColor.ToArgb() == MonitorPalette.Dark.Text.ToArgb(),
            $"dark theme ({BackColor.ToArgb():X8}, {devices.BackgroundColor.ToArgb():X8})");
        SetTheme(false); SmokeCheck(BackColor.ToArgb() == MonitorPalette.Light.Background.ToArgb(), "light theme");
        RevealDevice(target.Ip);
        var buttonChecks = VerifyMonitorButtons(target);
        SmokeCheck(buttonChecks >= 100, "both themes, normal and minimum width, and custom dialogs");
        var languagesChecked = 0;
        // Layout is checked at the minimum size with the log pane shown, the narrowest case; both
        // are restored after the loop.
        var initialSize = Size;
        Size = MinimumSize;
        logs.Visible = true;
        foreach (var language in ToolkitLanguage.Languages)
        {
            ChangeLanguage(language.Code);
            PerformLayout();
            buttonChecks += CheckButtonLayout(this);
            SmokeCheck(this.language.Text.StartsWith(language.NativeName, StringComparison.Ordinal)
                && (scan.Text == "Сканирование диапазонов") == (language.Code == "ru")
                && (devices.Columns["Pcb"]!.HeaderText == "Контрольная плата") == (language.Code == "ru")
                && selected?.Ip == target.Ip, "language applies immediately without losing selected device: " + language.Code);
            SmokeCheck(ButtonsIn(this).All(button => !button.Text.EndsWith('…')
                && !button.Text.EndsWith("...", StringComparison.Ordinal)),
                "action button labels omit trailing ellipses: " + language.Code);
            // Shows the stock device so the install button is laid out, then the target is
            // reselected so the next language's selection check holds.
            RevealDevice("10.64.1.1");
            if (language.Code == "en")
                SmokeCheck(install.Visible && install.Text == "Install firmware", "English stock firmware button");
            buttonChecks += CheckButtonLayout(this);
            RevealDevice(target.Ip);
            languagesChecked++;
        }
        logs.Visible = false;
        Size = initialSize;
        // Back to Russian before leaving demo mode, whose cleared state is checked last.
        ChangeLanguage("ru");
        ShowFirmwareProgress(35);
        SmokeCheck(firmwareProgress.Visible && firmwareProgress.Value == 35, "progress determined");
        ShowFirmwareProgress(null);
        SmokeCheck(firmwareProgress.Style == ProgressBarStyle.Marquee, "progress undetermined");
        firmwareProgress.Visible = false;
        ToggleDemo();
        SmokeCheck(!inDemo && fleet.Count == 0 && checkedIps.Count == 0 && !install.Enabled
            && probes.IsEmpty, "demo state cleared");
        return new
        {
            result = "PASS", groups = true, uniqueScan = true, offlineReadback = true, invalidRange = true,
            demoRows = 480, telemetryColumns = devices.Columns.Count, rangeMap = true, knownIpsOnly = true,
            intervalSeconds = refreshTimer.Interval / 1000, monitorProgress = true, languages = languagesChecked,
            defaultEnglish = true, languageMenuReopened = true, filters = true, numericSorting = true,
            selectionByIp = true, hiddenChecksExcluded = true, dashboardIpLink = true, batchRebootDemo = true,
            unifiedMiningCommands = true, hiddenChecksBlockFallback = true, mixedChecksBlockCommands = true,
            singleFirmwareDemo = true, firstInstallDemo = true, factoryRestoreDemo = true,
            rightPaneActionsOnly = true, scanBoardColumn = true, hydroStatus = true, hydroStandardInstall = true,
            hydroWrongBoardBlocked = true, bothThemes = true, buttonChecks, dpi = DeviceDpi,
            network = false, settingsWritten = false
        };
    }

    /// <summary>
    /// Shorthand for translated text, so comparisons match the current language.
    /// </summary>
    static string L(string key) => ToolkitLanguage.T(key);

    static string F(string key, params object[] values) => ToolkitLanguage.F(key, values);
}
