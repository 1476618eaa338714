/*
 * Builds the main window for scanning address ranges and managing a fleet of ASIC miners, and
 * carries a built-in demo fleet and a self-check routine. The constructor creates every control,
 * lays out the form and applies the theme before it loads saved groups. It then chooses real or
 * fixture discovery from the smoke and demoOnly flags. LoadMonitoringDemo fills the shared fleet
 * dictionary with generated devices, and DemoTelemetry supplies their readings. RunSmokeTest
 * drives scans, filters, selection, commands and themes through that same shared state.
 * VerifyMonitorButtons and CheckButtonLayout then walk the visible control trees, in both themes
 * and at two window sizes, to find buttons that are undersized or clipped.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;

namespace Toolkit720;

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// With smoke or demoOnly set, nothing is saved, no device transport is created and, unless a
    /// handler is passed, browser links do nothing. ConfigureTables, BuildLayout and SetTheme run
    /// before the groups are loaded, and ShowGroups runs only once at least one group exists.
    /// </summary>
    public MainForm(bool smoke, bool demoOnly, Action<string>? openBrowser = null, bool dark = false)
    {
        fleet = new Dictionary<string, FleetDevice>(StringComparer.Ordinal);
        checkedIps = new HashSet<string>(StringComparer.Ordinal);
        statusStrip = new MonitorStatusStrip { Dock = DockStyle.Fill };
        networkMap = new MonitorNetworkMap { Dock = DockStyle.Fill };
        search = new TextBox { Dock = DockStyle.Fill, PlaceholderText = "IP, имя, модель или прошивка", AccessibleName = "Поиск в таблице" };
        statusFilter = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList, AccessibleName = "Фильтр статуса" };
        scopeText = Caption("");
        demoNotice = Caption("Демонстрационные данные");
        scope = MakeButton("Диапазоны…", false);
        theme = MakeButton("Тема: светлая", false);
        resetFilters = MakeButton("Сбросить", false);
        details = MakeButton("Телеметрия", false);
        showIssues = MakeButton("Показать проблемы", false);
        actions = MakeButton("Действия", false);
        selectionCount = Caption("");
        scanTime = Caption("");
        exceptionHeading = Caption("Проблемы в парке");
        deviceModel = Caption("");
        deviceState = Caption("");
        deviceRate = Caption("—");
        deviceTemp = Caption("—");
        deviceMeta = Caption("");
        metricSurfaces = new List<Control>();
        exceptions = new ListBox { Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, DrawMode = DrawMode.OwnerDrawFixed, IntegralHeight = false, AccessibleName = "Проблемные ASIC" };
        actionMenu = new ContextMenuStrip();
        surfaces = new List<Control>();
        headerControls = new List<Control>();
        palette = MonitorPalette.Light;
        mapRanges = new List<MonitorRange>();
        groupPicker = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
        ranges = Table(false);
        devices = Table(false);
        createGroup = MakeButton("Новая", false);
        renameGroup = MakeButton("Переименовать", false);
        deleteGroup = MakeButton("Удалить", false);
        addRange = MakeButton("Добавить диапазон", false);
        deleteRange = MakeButton("Убрать", false);
        scan = MakeButton("Найти ASIC", true);
        cancelScan = MakeButton("Отмена", false);
        demo = MakeButton("Демо", false);
        install = MakeButton("Установить прошивку…", true);
        remove = MakeButton("Удалить прошивку…", false);
        dashboard = MakeButton("Открыть дашборд", false);
        inventory = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };
        targetLabel = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true };
        result = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true };
        firmwareProgress = new ProgressBar { Dock = DockStyle.Fill, Visible = false, Margin = new Padding(0, 11, 16, 11), AccessibleName = "Прогресс операции прошивки" };
        hints = new ToolTip();
        // Persistence is on only for a normal run: smoke and demoOnly both turn off saving to
        // settings and the live network objects created below.
        persist = !smoke && !demoOnly;
        this.demoOnly = demoOnly;
        // A caller-supplied handler always wins. Without one, smoke and demo runs get a no-op, so
        // dashboard links open nothing.
        if (openBrowser == null)
            openBrowser = smoke || demoOnly ? _ => { } : new Action<string>(OpenDefaultBrowser);
        this.openBrowser = openBrowser;
        Text = "drasato — управление ASIC";
        Font = new Font("Segoe UI", 10f);
        BackColor = Canvas;
        ForeColor = Ink;
        AutoScaleDimensions = new SizeF(96f, 96f);
        AutoScaleMode = AutoScaleMode.Dpi;
        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = new Size(990, 620);
        // Falls back to 1140×760 when there is no primary screen.
        Rectangle area = Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1140, 760);
        // The window starts at 1440×900, cut down to the work area. On a 1366×728 work area it
        // becomes 1366×728, and MinimumSize still keeps it at 990×620 or more.
        Size = new Size(Math.Min(1440, area.Width), Math.Min(900, area.Height));
        Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath!) ?? SystemIcons.Application;
        ConfigureTables();
        BuildLayout();
        SetTheme(dark);
        string? loadError = null;
        // Only I/O, access, JSON and data-format failures are caught. The form then starts with no
        // saved groups and shows the error message in place of the usual prompt, while any other
        // exception escapes the constructor.
        try
        {
            groups = persist ? FleetPreferences.Load() : new List<FleetGroup>();
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException or InvalidDataException)
        {
            groups = new List<FleetGroup>();
            loadError = "Не удалось открыть локальные настройки: " + error.Message;
        }
        // Guarantees at least one group, so ShowGroups(0) always has an entry to select.
        if (groups.Count == 0)
            groups.Add(new FleetGroup("Основная", new List<ScanRange>()));
        // The device control, the telemetry reader and the real discovery delegate exist only when
        // persisting. In smoke and demoOnly runs they stay unset, which RunSmokeTest asserts
        // first.
        if (persist)
        {
            control = new DeviceControl();
            telemetryReader = new FleetTelemetryReader();
            discover = DiscoverAsync;
        }
        // Smoke mode swaps discovery for the fixture and records each probed address in
        // smokeProbes, so scans can be checked without network traffic.
        if (smoke)
        {
            smokeProbes = new ConcurrentQueue<string>();
            discover = DiscoverSmokeFixtureAsync;
        }
        ConnectEvents();
        ShowGroups(0);
        RefreshMonitoringSummary();
        // Selection is restored only after the form is first shown, once the grid has its rows and
        // size.
        Shown += (_, _) => RestoreSelection(-1);
        SetResult(loadError ?? "Добавьте диапазон и нажмите «Найти ASIC».");
        // In demo-only mode the demo button is hidden, so the user cannot leave the generated
        // fleet.
        if (demoOnly)
        {
            demo.Visible = false;
            ToggleDemo();
        }
    }

    private static Label Caption(string value)
    {
        return new Label { Text = value, Dock = DockStyle.Fill, ForeColor = Ink, TextAlign = ContentAlignment.MiddleLeft };
    }

    /// <summary>
    /// Generates 3 subnets × 160 hosts = 480 devices and two 80-address map ranges per subnet,
    /// giving 6 ranges. Health follows fixed arithmetic on the index, so every run gives the same
    /// fleet.
    /// </summary>
    private void LoadMonitoringDemo()
    {
        string[] pools = ["10.64.1", "10.64.2", "10.64.3"];
        for (int pool = 0; pool < pools.Length; pool++)
        {
            string prefix = pools[pool];
            AddMapRange(prefix + ".1", prefix + ".80");
            AddMapRange(prefix + ".81", prefix + ".160");
            for (int host = 1; host <= 160; host++)
            {
                string ip = $"{prefix}.{host}";
                int index = pool * 160 + host;
                bool offline = index % 59 == 0 || index == 9 || index == 42;
                bool hot = index % 31 == 0 || host == 13 || host == 5 || host == 20 || host == 27;
                bool stock = host % 7 == 1;
                double rate = Math.Round((hot ? 97 : 109) + (index % 27 * .56), 1);
                double temp = hot ? 81 + (index % 7) : 61 + (index % 17);
                FleetTelemetry live = offline ? new() : DemoTelemetry(index, rate, temp);
                // Offline and stock devices get no profile. A null profile is what excludes a
                // device from the batch targets that RunSmokeTest checks.
                var profile = offline || stock ? null : new DeviceProfile("Antminer S19k Pro", "1.2.6", "aml")
                {
                    ModelCode = "s19kpro",
                    InstallType = "nand"
                };
                // The last two arguments are the offline flag and a flag that is true only for
                // stock devices that are online.
                fleet.Add(ip, new FleetDevice(
                    ip,
                    "Antminer S19k Pro",
                    stock ? "Bitmain" : "drasato 0.1.0-dev.1",
                    live,
                    profile,
                    DateTime.Today.AddHours(14).AddMinutes(32).AddSeconds(16),
                    offline,
                    stock && !offline
                ));
            }
        }
        // The scan time is two seconds after every device's fixed last-response time, so the
        // timestamps look like a single sweep.
        lastScan = DateTime.Today.AddHours(14).AddMinutes(32).AddSeconds(18);
        UpdateScopeText();
        ApplyFilters();
        RefreshMonitoringSummary();
        RevealDevice("10.64.1.13");
        if (devices.DisplayedRowCount(false) >= 13)
            devices.FirstDisplayedScrollingRowIndex = 0;
    }

    /// <summary>
    /// For index 13 and rate 104.3, the average is 104.3 + (6−3)×0.4 = 105.5. The uptime is 104200
    /// + (13×9871 % 1000000) = 232523 s. The average equals the current rate only when index%7 is
    /// 3.
    /// </summary>
    private static FleetTelemetry DemoTelemetry(int index, double rate, double temp)
    {
        return new FleetTelemetry
        {
            Name = $"asic-{index:000}",
            CurrentThs = rate,
            AverageThs = Math.Round(rate + (index % 7 - 3) * .4, 1),
            UptimeSeconds = 104200 + index * 9871 % 1000000,
            BoardCount = 3,
            TotalChips = 231,
            TempMax = temp,
            ChipTempMax = temp,
            PcbTempMax = temp - 13,
            Boards = Enumerable.Range(1, 3).Select(board => new FleetBoard(
                board, "BHB56902", 77, 77, [temp - 13, temp - 15], [temp - board + 1, temp - board - 4])).ToArray(),
            Fans = Enumerable.Range(1, 4).Select(fan => new FleetFan(fan, 5200 + index % 20 * 30 + fan * 20)).ToArray(),
            Pools =
            [
                new FleetPool(0, "stratum+tcp://pool.example:3333", $"demo.asic-{index:000}", "Alive", true),
                new FleetPool(1, "stratum+tcp://backup.example:3333", $"demo.asic-{index:000}", "Alive", false)
            ]
        };
    }

    /// <summary>
    /// Returns how many visible buttons it checked. It throws on the first button that is smaller
    /// than its preferred size or that sticks out of any ancestor's client area, up to the
    /// top-level window.
    /// </summary>
    private int CheckButtonLayout(Form window)
    {
        int buttonCount = 0;
        void Visit(Control parent)
        {
            foreach (Control control in parent.Controls)
            {
                // Hidden controls are skipped together with all their children, so buttons inside
                // a hidden panel are never counted.
                if (!control.Visible) continue;
                if (control is Button button)
                {
                    Rectangle bounds = button.RectangleToScreen(button.ClientRectangle);
                    Size preferred = button.GetPreferredSize(Size.Empty);
                    string label = string.IsNullOrEmpty(button.Text) ? button.AccessibleName : button.Text;
                    if (button.Width < preferred.Width || button.Height < preferred.Height)
                        throw new InvalidOperationException($"Button {label}: {button.Size} < {preferred} ({window.Name}, {DeviceDpi} DPI).");
                    // Screen rectangles are compared against every ancestor, not just the direct
                    // parent. This catches a button that fits its panel while the panel itself is
                    // clipped.
                    for (Control? ancestor = parent; ancestor != null; ancestor = ancestor.Parent)
                    {
                        if (!ancestor.RectangleToScreen(ancestor.ClientRectangle).Contains(bounds))
                            throw new InvalidOperationException($"Button {label}: clipped by {ancestor.Name} {ancestor.GetType().Name}: {bounds} outside {ancestor.RectangleToScreen(ancestor.ClientRectangle)} ({window.Name} {window.Size}, {DeviceDpi} DPI).");
                    }
                    buttonCount++;
                }
                // Recurses into every visible control, buttons included, so nested containers at
                // any depth are checked.
                Visit(control);
            }
        }
        Visit(window);
        return buttonCount;
    }


    /// <summary>
    /// Repeats the layout check at the current size and at MinimumSize, in the light and then the
    /// dark theme, across the main states. It also checks five dialogs once per theme, and it
    /// restores the size and the light theme even after a failure.
    /// </summary>
    private int VerifyMonitorButtons(FleetDevice selectedFixture)
    {
        int checkedButtons = 0;
        Size normal = Size;
        var dialogErrors = new List<string>();
        var dialogs = new List<string>();
        // The hook defers each check with BeginInvoke until the dialog's own message loop runs, so
        // it measures the laid-out dialog. Failures are stored in dialogErrors because they are
        // raised outside this try. The dialog is always cancelled afterwards.
        inspectSmokeDialog = dialog => dialog.BeginInvoke(() =>
        {
            try
            {
                checkedButtons += CheckButtonLayout(dialog);
                dialogs.Add(dialog.Name);
            }
            catch (Exception error)
            {
                dialogErrors.Add(error.Message);
            }
            finally
            {
                dialog.DialogResult = DialogResult.Cancel;
                dialog.Close();
            }
        });
        try
        {
            // Each pass switches the theme first, so every size and dialog check below runs once
            // in light and once in dark.
            foreach (bool dark in (bool[])[false, true])
            {
                SetTheme(dark);
                foreach (Size size in (Size[])[normal, MinimumSize])
                {
                    Size = size;
                    // DoEvents and PerformLayout let the resize take effect before positions are
                    // measured.
                    Application.DoEvents();
                    PerformLayout();
                    checkedButtons += CheckButtonLayout(this);
                    // Opening the actions menu must show it, with every menu item at least its
                    // preferred width and height.
                    actions.PerformClick();
                    if (!actionMenu.Visible || actionMenu.Items.OfType<ToolStripMenuItem>()
                            .Any(item => item.Width < item.GetPreferredSize(Size.Empty).Width ||
                                         item.Height < item.GetPreferredSize(Size.Empty).Height))
                        throw new InvalidOperationException("Actions menu: a command does not fit or the menu did not open.");
                    actionMenu.Close();
                    RevealDevice("10.64.1.1");
                    checkedButtons += CheckButtonLayout(this);
                    RevealDevice("10.64.1.9");
                    checkedButtons += CheckButtonLayout(this);
                    RevealDevice(selectedFixture.Ip);
                }
                // Each of these calls opens a dialog, and the hook checks and cancels it. A
                // non-null archive identity means the dialog was not cancelled.
                details.PerformClick();
                ConfirmAction(new[] { selectedFixture }, "Проверка кнопок", "Команда не отправляется.", false);
                if (AskForArchiveIdentity(false) != null)
                    throw new InvalidOperationException("Archive dialog was not cancelled.");
                // Demo mode is turned off here for the range, group-name and scan-state checks,
                // and turned back on at the end of the pass.
                demo.PerformClick();
                scope.PerformClick();
                EditGroupName(true);
                // Gives scanCancellation a token while controls are updated and measured, then
                // clears it and updates again. The using block disposes the token after the field
                // is already null.
                using (scanCancellation = new CancellationTokenSource())
                {
                    UpdateControls();
                    PerformLayout();
                    checkedButtons += CheckButtonLayout(this);
                    scanCancellation = null;
                    UpdateControls();
                }
                demo.PerformClick();
            }
            // Dialog errors are raised only after both passes, so one report lists every failing
            // dialog.
            if (dialogErrors.Count > 0)
                throw new InvalidOperationException(string.Join(Environment.NewLine, dialogErrors));
            // Each dialog must have been checked exactly twice, once per theme. A missing or
            // repeated check fails the run.
            foreach (string name in new[] { "rangesDialog", "groupNameDialog", "telemetryDialog", "archiveIdentityDialog", "confirmActionDialog" })
                if (dialogs.Count(value => value == name) != 2)
                    throw new InvalidOperationException($"Missing dialog check in both themes: {name}.");
        }
        finally
        {
            inspectSmokeDialog = null;
            Size = normal;
            SetTheme(false);
        }
        return checkedButtons;
    }

    /// <summary>
    /// Runs the self-test on fixtures only. Each SmokeCheck call asserts a condition with a label, and the
    /// returned object is the report.
    /// </summary>
    internal async Task<object> RunSmokeTest(IReadOnlyList<string> smokeUrls)
    {
        // All live collaborators must be absent and the actions must be disabled before anything
        // runs.
        SmokeCheck(control == null && telemetryReader == null && !persist && !actions.Enabled, "isolated initial state");
        var probes = smokeProbes ?? throw new InvalidOperationException("Smoke: no mock probe");
        ranges.Rows.Add(true, "10.44.0.1-10.44.0.3");
        ranges.Rows.Add(true, "10.44.0.3-10.44.0.4");
        ranges.Rows.Add(false, "8.8.8.8");
        string[] addresses = ["10.44.0.1", "10.44.0.2", "10.44.0.3", "10.44.0.4"];
        SmokeCheck(ScanPlan.Expand(ReadRanges()).SequenceEqual(addresses), "ranges / overlap");
        // Saving before ShowGroups keeps the first group's unsaved rows. Switching to the new
        // group and back then shows whether edits survive.
        groups.Add(new FleetGroup("Вторая площадка", [new ScanRange(true, "10.45.0.1")]));
        SaveGroupRanges();
        ShowGroups(0);
        groupPicker.SelectedIndex = 1;
        SmokeCheck(ScanPlan.Expand(ReadRanges()).Single() == "10.45.0.1", "second group selection");
        groupPicker.SelectedIndex = 0;
        SmokeCheck(ReadRanges().Count == 3, "first group edits retained");
        // The fixture answers only at 10.44.0.3. All four addresses are probed once each, and
        // since nothing is checked, the one device found must not enable actions.
        await ScanAsync();
        SmokeCheck(probes.Order().SequenceEqual(addresses) && fleet.Count == 1 && devices.Rows.Count == 1
           && fleet.ContainsKey("10.44.0.3") && result.Text.Contains("Проверено 4 из 4 IP") && !actions.Enabled, "deduplicated scan and no implicit target");
        DateTime lastResponse = fleet["10.44.0.3"].LastResponse;
        ToggleCheck("10.44.0.3");
        // With smokeMiss set, the known device is kept but marked offline. Its last response time,
        // check mark and map ranges stay unchanged.
        smokeMiss = true;
        await ScanAsync();
        SmokeCheck(fleet.Count == 1 && fleet["10.44.0.3"].Offline && fleet["10.44.0.3"].LastResponse == lastResponse
           && checkedIps.Contains("10.44.0.3") && mapRanges.Count == 2, "only previously observed equipment shown offline; checks and map retained");
        smokeMiss = false;
        await ScanAsync();
        SmokeCheck(fleet.Count == 1 && !fleet["10.44.0.3"].Offline && checkedIps.Contains("10.44.0.3"), "recovered device and persistent check");
        probes.Clear();
        ranges.Rows.Clear();
        ranges.Rows.Add(true, "8.8.8.8");
        await ScanAsync();
        SmokeCheck(scanCancellation == null && probes.IsEmpty && result.Text.Contains("не запущен"), "invalid range never opens transport");

        demo.PerformClick();
        SmokeCheck(inDemo && devices.Rows.Count == 480 && !scan.Enabled && mapRanges.Count == 6, "dense fleet and demo network isolation");
        SmokeCheck(selected?.Ip == "10.64.1.13" && install.Enabled && remove.Enabled
           && devices.Columns.Count == 15, "active pane and full telemetry columns");
        uint[] numericIps = VisibleDevices().Select(device => IpOrder(device.Ip)).ToArray();
        SmokeCheck(numericIps.SequenceEqual(numericIps.Order()), "numeric IP sorting");
        FleetDevice target = selected!;
        DataGridViewRow row = FindRow(target.Ip);
        SmokeCheck(row.Cells["Current"].Value is double && !Equals(row.Cells["Current"].Value, row.Cells["Average"].Value)
           && target.Live.Pools.Count == 2
           && target.Live.Pools.All(pool => row.Cells["Pools"].ToolTipText.Contains($"{pool.Index}: {pool.Url} · {pool.Worker}")), "typed readings and paired pool tooltip");
        HandleDeviceCellClick(row.Index, devices.Columns["Model"].Index);
        SmokeCheck(smokeUrls.Count == 0 && selected?.Ip == target.Ip, "selection does not navigate");
        HandleDeviceCellClick(row.Index, devices.Columns["Ip"].Index);
        dashboard.PerformClick();
        SmokeCheck(smokeUrls.SequenceEqual(["http://" + target.Ip + "/", "http://" + target.Ip + "/"]), "dashboard and validated IP link");
        FleetDevice neighbour = fleet["10.64.1.12"];
        ToggleCheck(target.Ip);
        ToggleCheck(neighbour.Ip);
        SortGrid(devices.Columns["Current"], null);
        double[] rates = VisibleDevices().Select(item => item.Live.CurrentThs).OfType<double>().ToArray();
        SmokeCheck(rates.SequenceEqual(rates.Order()), "typed hashrate sorting");
        // Searching by the target's generated name leaves one row. The checked neighbour is
        // hidden, so it must drop out of the operation targets while the caption reports it as
        // hidden.
        search.Text = target.Live.Name;
        SmokeCheck(devices.Rows.Count == 1 && OperationTargets(true).Single().Ip == target.Ip
           && checkedIps.Contains(neighbour.Ip) && selectionCount.Text.Contains("скрыто: 1"), "filter excludes hidden checked IP from operations");
        // CheckVisible toggles only the rows on screen: the visible target is unchecked, and the
        // hidden neighbour keeps its check.
        CheckVisible();
        SmokeCheck(!checkedIps.Contains(target.Ip) && checkedIps.Contains(neighbour.Ip), "header checkbox only affects visible rows");
        // With argument 5 the grid must contain only issue devices. A range filter on the first
        // map range must give exactly its 80 hosts.
        ResetViewFilters(5);
        SmokeCheck(devices.Rows.Count > 0 && VisibleDevices().All(IsIssue), "issue filter");
        ResetViewFilters();
        selectedRange = mapRanges[0].Key;
        FiltersChanged();
        SmokeCheck(devices.Rows.Count == 80 && VisibleDevices().All(item => mapRanges[0].Contains(item.Ip)), "configured range filter");
        ResetViewFilters();
        ToggleCheck(target.Ip);
        // Re-checking the target gives two explicit targets, both with profiles. Reboot and the
        // firmware actions must then report that no network requests were made.
        SmokeCheck(OperationTargets(true).Length == 2 && OperationTargets(true).All(device => device.Profile != null), "explicit batch targets");
        await ExecuteConfirmedAsync(OperationTargets(true), DeviceAction.Reboot, "", false);
        SmokeCheck(result.Text.Contains("2 из 2") && result.Text.Contains("Сетевых запросов не было"), "batch command dry run");
        await ExecuteFirmwareAsync(target, DeviceAction.UpdateFirmware, null, "", "");
        SmokeCheck(result.Text.Contains("Сетевых запросов не было"), "single update demo");
        await ExecuteFirmwareAsync(target, DeviceAction.RestoreStock, null, "", "");
        SmokeCheck(result.Text.Contains("Возврат") && result.Text.Contains("Сетевых запросов не было"),
           "factory restore demo");
        // The stock device may only install, with the button relabelled. The offline device may
        // neither install nor remove.
        RevealDevice("10.64.1.1");
        SmokeCheck(install.Enabled && install.Text == "Установить…" && !remove.Enabled,
           "stock first install only");
        await ExecuteFirmwareAsync(selected!, DeviceAction.InstallFirmware, null, "", "");
        SmokeCheck(result.Text.Contains("Установка") && result.Text.Contains("Сетевых запросов не было"),
           "first install demo");
        RevealDevice("10.64.1.9");
        SmokeCheck(!install.Enabled && !remove.Enabled, "offline cannot flash");
        // Compares ARGB values, so dark and light must give the palette's exact background,
        // surface and text colours.
        SetTheme(true);
        SmokeCheck(BackColor.ToArgb() == MonitorPalette.Dark.Background.ToArgb()
           && devices.Rows[0].Cells["Name"].InheritedStyle.BackColor.ToArgb() == MonitorPalette.Dark.Surface.ToArgb()
           && devices.Rows[1].Cells["Name"].InheritedStyle.ForeColor.ToArgb() == MonitorPalette.Dark.Text.ToArgb(),
           $"dark theme ({BackColor.ToArgb():X8}, {devices.BackgroundColor.ToArgb():X8})");
        SetTheme(false);
        SmokeCheck(BackColor.ToArgb() == MonitorPalette.Light.Background.ToArgb(), "light theme");
        RevealDevice(target.Ip);
        // Requires at least 100 button checks across both themes, both sizes and the dialogs.
        int buttonChecks = VerifyMonitorButtons(target);
        SmokeCheck(buttonChecks >= 100, "both themes, normal and minimum width, and custom dialogs");
        // A numeric value gives a visible bar at that value, and null switches the bar to marquee.
        ShowFirmwareProgress(35);
        SmokeCheck(firmwareProgress.Visible && firmwareProgress.Value == 35, "progress determined");
        ShowFirmwareProgress(null);
        SmokeCheck(firmwareProgress.Style == ProgressBarStyle.Marquee, "progress undetermined");
        firmwareProgress.Visible = false;
        // Leaving the demo must clear the fleet, the checks and the install state without sending
        // any probe.
        demo.PerformClick();
        SmokeCheck(!inDemo && fleet.Count == 0 && checkedIps.Count == 0 && !install.Enabled && probes.IsEmpty, "demo state cleared");
        // Returned as the report when every check passes. The counts are the demo size, the column
        // count, the number of button checks and the current DPI.
        return new { status = "PASS", rangeOverlap = true, groupSelection = true, deduplication = true,
            offlineRetention = true, demoDevices = 480, telemetryColumns = 15, numericSorting = true,
            pairedPoolTooltip = true, selection = true, realDashboardLink = true, typedSorting = true,
            checkedVisibilityGuard = true, visibleChecks = true, issueFilter = true, rangeFilter = true,
            batchTargets = true, themes = true, buttonVisibility = buttonChecks, dpi = DeviceDpi,
            networkRequests = false, persistence = false };
    }
}
