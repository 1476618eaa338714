using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.Text.Json;

namespace Toolkit720;

sealed partial class MainForm : Form
{
    /// <summary>
    /// Settings are loaded and saved only when neither smoke nor demo-only is set. DeviceControl
    /// and the telemetry reader also exist only in that mode.
    /// </summary>
    public MainForm(bool smoke, bool demoOnly,
        Action<string>? openBrowser = null, bool dark = false, ToolkitLog? log = null, string? logError = null)
    { persist = !smoke && !demoOnly; this.log = log; this.logError = logError;
      // A browser callback passed in by the caller is always used. Only when none is given do
      // smoke and demo-only runs get a no-op, so they never start an external process.
      this.openBrowser = openBrowser ?? (smoke || demoOnly ? _ => { } : OpenDefaultBrowser);
      Text = L("drasato — управление ASIC"); Font = new Font("Segoe UI", 10); BackColor = Canvas; ForeColor = Ink;
      AutoScaleDimensions = new SizeF(96, 96); AutoScaleMode = AutoScaleMode.Dpi;
      StartPosition = FormStartPosition.CenterScreen;
      MinimumSize = new Size(990, 620);
      var area = Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1140, 760);
      Size = new Size(Math.Min(1440, area.Width), Math.Min(900, area.Height));
      Icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!) ?? SystemIcons.Application;
      ConfigureTables();
      BuildLayout();
      SetTheme(dark);
      string? settingsError = null;
      try { groups = persist ? FleetPreferences.Load() : []; }
      catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or
          JsonException or InvalidDataException)
      {
          groups = [];
          settingsError = F("Не удалось открыть локальные настройки: {0}", L(exception.Message));
      }
      // There is always at least one group, so groups[activeGroup] and ShowGroups(0) are valid
      // even after an empty or unreadable settings file. DeleteGroup keeps that count from
      // reaching zero.
      if (groups.Count == 0) groups.Add(new FleetGroup(L("Основная"), []));
      if (persist)
      {
          control = new DeviceControl(log);
          telemetryReader = new FleetTelemetryReader();
          discover = DiscoverAsync;
      }
      // Smoke runs turn persist off, so discovery here is only the fixture. A non-null smokeProbes
      // also lets OpenDashboard reach the browser callback while in demo.
      if (smoke) { smokeProbes = []; discover = DiscoverSmokeFixtureAsync; }
      ConnectEvents();
      ApplyLanguage();
      ShowGroups(0);
      RefreshMonitoringSummary();
      Shown += (_, _) => { RestoreSelection(); if (persist) refreshTimer.Start(); };
      // A log setup error takes precedence over a settings load error in the initial status.
      SetResult(logError is null ? settingsError ?? L("Добавьте диапазон и нажмите «Сканирование диапазонов».")
          : F("Не удалось записать журнал: {0}", logError));
      if (demoOnly) ToggleDemo();
    }

    static Label Caption(string value) => new() { Text = value, Dock = DockStyle.Fill, ForeColor = Ink, TextAlign = ContentAlignment.MiddleLeft };
    static DataGridView Table(bool readOnly) => new SortCompareDataGridView()
    {
        Dock = DockStyle.Fill, Margin = Padding.Empty, ReadOnly = readOnly, AutoGenerateColumns = false,
        AllowUserToAddRows = false, AllowUserToDeleteRows = false, AllowUserToResizeRows = false,
        RowHeadersVisible = false, BackgroundColor = Color.White, BorderStyle = BorderStyle.FixedSingle,
        CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal, GridColor = Canvas,
        MultiSelect = false, SelectionMode = readOnly ? DataGridViewSelectionMode.FullRowSelect : DataGridViewSelectionMode.CellSelect,
        EnableHeadersVisualStyles = false, ColumnHeadersHeight = 34,
        ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
        DefaultCellStyle = new DataGridViewCellStyle
        {
            ForeColor = Ink, SelectionBackColor = Color.FromArgb(222, 236, 255), SelectionForeColor = Ink,
            Padding = new Padding(4, 0, 4, 0)
        },
        AlternatingRowsDefaultCellStyle = new DataGridViewCellStyle { BackColor = Color.FromArgb(247, 249, 252) },
        ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
        {
            BackColor = Canvas, ForeColor = Muted, Padding = new Padding(4, 0, 4, 0),
            WrapMode = DataGridViewTriState.False
        },
        RowTemplate = { Height = 29 }
    };

    static Button MakeButton(string label, bool primary = false) => new MonitorButton
    {
        Text = label, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, FlatStyle = FlatStyle.Flat,
        Padding = new Padding(7, 2, 7, 2), Margin = new Padding(0, 3, 5, 3), MinimumSize = new Size(0, 29),
        UseVisualStyleBackColor = false
    }.Then(b => b.ApplyPalette(MonitorPalette.Light, primary));

    static FlowLayoutPanel Bar(params Control[] buttons)
    {
        var bar = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            WrapContents = false, Margin = Padding.Empty
        };
        bar.Controls.AddRange(buttons);
        return bar;
    }

    void ConfigureTables()
    {
        ranges.AccessibleName = "Диапазоны выбранной группы";
        // ReadRanges reads cells by index, so Active must stay column 0 and Address column 1.
        ranges.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Active", HeaderText = "Вкл.", Width = 52 });
        ranges.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "Address", HeaderText = "192.168.1.10-192.168.1.30",
            AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, SortMode = DataGridViewColumnSortMode.NotSortable,
            MaxInputLength = 80
        });
        ConfigureDeviceTable();
    }

    void ConnectEvents()
    {
        groupPicker.SelectedIndexChanged += (_, _) => ChangeGroup();
        createGroup.Click += (_, _) => EditGroupName(creating: true);
        renameGroup.Click += (_, _) => EditGroupName(creating: false);
        deleteGroup.Click += (_, _) => DeleteGroup();
        addRange.Click += (_, _) => AddRange();
        deleteRange.Click += (_, _) => { if (ranges.CurrentCell is { } cell) ranges.Rows.RemoveAt(cell.RowIndex); };
        ranges.CurrentCellDirtyStateChanged += (_, _) =>
        {
            // A checkbox is committed as soon as it is clicked, so CellValueChanged fires then
            // rather than when focus leaves the cell.
            if (ranges.CurrentCell is DataGridViewCheckBoxCell && ranges.IsCurrentCellDirty)
                ranges.CommitEdit(DataGridViewDataErrorContexts.Commit);
        };
        // Программная замена ранжирования нужна демонстрации, поиску сети и тестам:
        // они меняют ячейки кодом, а CurrentCellDirtyStateChanged тогда не приходит.
        ranges.RowsAdded += (_, _) => RangesChanged();
        ranges.RowsRemoved += (_, _) => RangesChanged();
        // A negative RowIndex is the header row and is ignored.
        ranges.CellValueChanged += (_, e) => { if (e.RowIndex >= 0) RangesChanged(); };
        ranges.CurrentCellChanged += (_, _) => { if (!loadingGroups) UpdateControls(); };
        ConnectMonitoringEvents();
        scan.Click += async (_, _) => await ScanAsync();
        cancelScan.Click += (_, _) => scanCancellation?.Cancel();
        install.Click += async (_, _) => await AskForInstallAsync();
        remove.Click += async (_, _) => await AskForRemoveAsync();
        refreshTimer.Tick += (_, _) => StartAutoRefresh();
        FormClosing += SaveOnClose;
    }

    // Демо и smoke-проверки не уходят во внешний браузер: подмена в конструкторе.
    static void OpenDefaultBrowser(string url)
    {
        System.Diagnostics.Process.Start(Shell(url))?.Dispose();
    }

    // Mono's shell execute finds xdg-open but never starts it, so off Windows it is started directly.
    static ProcessStartInfo Shell(string target) => OperatingSystem.IsWindows()
        ? new(target) { UseShellExecute = true } : new("xdg-open", "\"" + target + "\"") { UseShellExecute = false };

    void OpenDashboard(FleetDevice? target)
    {
        if (target is null) return;
        // Demo blocks the browser unless this is a smoke run.
        if (inDemo && smokeProbes is null) { SetResult(L("Демо: браузер не открывается.")); return; }
        var profile = target.Profile;
        if (profile is { CanPairHydroPanel: true } && control is not null)
        { _ = OpenPairedDashboardAsync(target, profile); return; }
        try { openBrowser(DeviceColumns.WebUrl(target.Ip)); }
        catch (Exception exception) when (exception is Win32Exception or InvalidOperationException or
            ArgumentException)
        {
            // While an action runs, its status text is not overwritten by a browser failure.
            if (!runningAction)
                SetResult(F("Не удалось открыть браузер. Адрес ASIC: {0}.", target.Ip));
        }
    }

    async Task OpenPairedDashboardAsync(FleetDevice target, DeviceProfile profile)
    {
        // Repeated clicks during pairing, or any running action, are ignored.
        if (pairingDashboard || runningAction) return;
        pairingDashboard = true;
        try
        {
            var (authentication, token) = await control!.PairHydroPanelAsync(target.Ip, profile, "", CancellationToken.None);
            // The device layer refuses the empty password without asking the device, so a second
            // attempt happens whenever the first was not accepted and the user supplies a password.
            // Its token replaces the first and may still be null.
            if (authentication != DeviceAuthenticationStatus.Accepted &&
                ConfirmAction([target], L("Настройки Hydro"),
                    L("Если задан свой пароль, введите его один раз здесь, не в браузере."), true) is var (_, password))
                token = (await control.PairHydroPanelAsync(target.Ip, profile, password, CancellationToken.None)).Ticket;
            // The form may have closed during the awaits.
            if (IsDisposed) return;
            // Токен идёт фрагментом: его нет в серверных логах.
            openBrowser(DeviceColumns.WebUrl(target.Ip) + (token is null ? "" : "#drasato-pair=" + token));
            if (token is null)
                SetResult(L("Панель Hydro открыта для просмотра; подтвердить доступ к настройкам не удалось."));
        }
        catch (Exception exception) when (exception is Win32Exception or InvalidOperationException or
            ArgumentException)
        { if (!IsDisposed) SetResult(F("Не удалось открыть браузер. Адрес ASIC: {0}.", target.Ip)); }
        finally { pairingDashboard = false; }
    }

    /// <summary>
    /// An unparseable address sorts as 0, ahead of every valid one.
    /// </summary>
    static uint IpOrder(object? cell)
        => MonitorNetworkMap.TryAddress(Convert.ToString(cell) ?? "", out var value) ? value : 0;

    void ShowGroups(int index)
    {
        // loadingGroups silences RangesChanged and ChangeGroup while the picker and grid are
        // rebuilt in code. Loading a group therefore never marks settings dirty.
        loadingGroups = true;
        activeGroup = index;
        groupPicker.Items.Clear(); groupPicker.Items.AddRange(groups.Select(g => g.Name).ToArray());
        groupPicker.SelectedIndex = index;
        ranges.Rows.Clear();
        foreach (var range in groups[index].Ranges) ranges.Rows.Add(range.Active, range.Address);
        loadingGroups = false;
        UpdateScope(); UpdateControls();
    }

    void RangesChanged() { if (loadingGroups) return; settingsDirty = true; if (!inDemo) UpdateScope(); UpdateControls(); }

    List<ScanRange> ReadRanges()
    {
        // This commits an edit in progress, so text still being typed is included.
        ranges.EndEdit();
        return ranges.Rows.Cast<DataGridViewRow>()
            .Select(row => new ScanRange(object.Equals(row.Cells[0].Value, true),
                Convert.ToString(row.Cells[1].Value)?.Trim() ?? ""))
            .ToList();
    }

    void SaveGroupRanges() => groups[activeGroup] = groups[activeGroup] with { Ranges = ReadRanges() };

    void ChangeGroup()
    {
        if (loadingGroups || groupPicker.SelectedIndex < 0 || groupPicker.SelectedIndex == activeGroup) return;
        // The refresh is cancelled first so results for the old group cannot land after the
        // switch.
        refreshCancellation?.Cancel();
        // This must precede ShowGroups, which replaces the grid with the new group's rows.
        SaveGroupRanges();
        ShowGroups(groupPicker.SelectedIndex);
        // Устройства относятся к прежней группе; новая ждёт собственного сканирования.
        if (!inDemo) ClearDevices();
        SetResult(inDemo ? L("Демо: показаны примеры, поиск в сети отключён.")
            : F("Группа «{0}» выбрана. Нажмите «Сканирование диапазонов».", groups[activeGroup].Name));
    }

    void EditGroupName(bool creating)
    {
        using var dialog = CreateMonitorDialog("groupNameDialog",
            L(creating ? "drasato — новая группа" : "drasato — переименовать группу"));
        var name = new TextBox
        {
            Dock = DockStyle.Fill, MaxLength = 48, Text = creating ? "" : groups[activeGroup].Name,
            AccessibleName = L("Название группы"), BackColor = palette.Background,
            ForeColor = palette.Text, Margin = new Padding(3, 3, 3, 10)
        };
        var ok = MakeButton(L("Сохранить"), primary: true);
        var cancel = MakeButton(L("Отмена"));
        StyleButton(ok, primary: true);
        StyleButton(cancel);
        ok.Click += (_, _) =>
        {
            var candidate = name.Text.Trim();
            // Names are compared case-insensitively. Renaming skips the current group, so "Main"
            // can become "main", but a new group "main" is refused while "Main" exists.
            if (candidate.Length == 0 || groups.Where((_, i) => creating || i != activeGroup)
                .Any(group => group.Name.Equals(candidate, StringComparison.OrdinalIgnoreCase)))
            { MessageBox.Show(dialog, L("Укажите непустое и уникальное название."), "drasato",
                MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            // The OK button has no DialogResult of its own, so Enter through AcceptButton still
            // runs this check and only a valid name closes the dialog.
            dialog.DialogResult = DialogResult.OK;
        };
        cancel.DialogResult = DialogResult.Cancel; dialog.AcceptButton = ok; dialog.CancelButton = cancel;
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 1, RowCount = 3, Padding = new Padding(14)
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 362));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize)); layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.Controls.Add(new Label { Text = L("Название группы"), AutoSize = true }, 0, 0);
        layout.Controls.Add(name, 0, 1);
        layout.Controls.Add(Bar(ok, cancel), 0, 2);
        dialog.Controls.Add(layout);
        dialog.Shown += (_, _) => { name.Focus(); name.SelectAll(); };
        if (ShowMonitorDialog(dialog) != DialogResult.OK) return;
        // The current grid is stored before a group is added or renamed. This also marks settings
        // dirty when a rename keeps the same name.
        SaveGroupRanges(); settingsDirty = true;
        if (creating)
        {
            refreshCancellation?.Cancel();
            groups.Add(new FleetGroup(name.Text.Trim(), []));
            ShowGroups(groups.Count - 1);
            if (!inDemo) ClearDevices();
        }
        else { groups[activeGroup] = groups[activeGroup] with { Name = name.Text.Trim() }; ShowGroups(activeGroup); }
        SetResult(F("Группа «{0}» выбрана.", groups[activeGroup].Name));
    }

    void DeleteGroup()
    {
        if (groups.Count <= 1) return;
        if (MessageBox.Show(this, F("Удалить группу «{0}» и её диапазоны?", groups[activeGroup].Name), L("drasato — группы"),
            MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
        refreshCancellation?.Cancel();
        groups.RemoveAt(activeGroup); settingsDirty = true;
        // This shows the group that took the deleted one's place, or the new last one. With 3
        // groups, deleting index 2 shows index 1.
        ShowGroups(Math.Min(activeGroup, groups.Count - 1));
        if (!inDemo) ClearDevices();
        SetResult(F("Группа «{0}» выбрана.", groups[activeGroup].Name));
    }

    void AddRange()
    {
        var row = ranges.Rows.Add(true, "");
        ranges.CurrentCell = ranges.Rows[row].Cells["Address"];
        ranges.Focus();
        ranges.BeginEdit(selectAll: true);
    }

    void SaveOnClose(object? sender, FormClosingEventArgs e)
    {
        // Only a close by the user is blocked during an action. Other close reasons proceed.
        if (runningAction && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            SetResult(L("Дождитесь результата операции перед закрытием."));
            return;
        }
        // A user close during a scan is deferred. The request is kept in closeAfterScan and the
        // scan is cancelled.
        if (scanCancellation is not null && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            closeAfterScan = true;
            scanCancellation.Cancel();
            return;
        }
        scanCancellation?.Cancel();
        refreshTimer.Stop();
        refreshCancellation?.Cancel();
        if (!persist) return;
        try
        {
            SaveGroupRanges();
            // Ranges are always read back, but the file is written only if something changed.
            if (settingsDirty) FleetPreferences.Save(groups);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or
            JsonException or InvalidDataException or ArgumentException)
        {
            MessageBox.Show(this, F("Не удалось сохранить группы: {0}", L(exception.Message)), "drasato",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    // Обрезанный итог операции доступен целиком в подсказке.
    void SetResult(string text, bool record = true)
    { result.Text = text; result.AccessibleDescription = text; hints.SetToolTip(result, text);
    // Passing record: false keeps a log failure message from being written to the log itself.
    if (record) log?.Write("ui", text); }
    void OpenLogFolder()
    {
        // A startup log error is reported ahead of a later write failure. The folder is still
        // opened either way.
        var setupError = logError ?? log?.Failure;
        if (setupError is not null) SetResult(F("Не удалось записать журнал: {0}", setupError), record: false);
        try
        {
            // Without a log instance, the default log directory is opened instead.
            var directory = log is null ? ToolkitLog.DirectoryPath : Path.GetDirectoryName(log.FilePath)!;
            Directory.CreateDirectory(directory);
            using var process = System.Diagnostics.Process.Start(Shell(directory));
        }
        catch (Exception exception) when (exception is Win32Exception or IOException or
            UnauthorizedAccessException)
        { SetResult(F("Не удалось открыть папку журналов: {0}", exception.Message)); }
    }

    void ToggleDemo()
    {
        // Demo cannot be toggled during an action or a scan.
        if (runningAction || scanCancellation is not null) return;
        refreshCancellation?.Cancel();
        inDemo = !inDemo;
        // Map ranges and devices are cleared in both directions, so demo and real devices never
        // mix.
        mapRanges.Clear();
        ClearDevices();
        if (!inDemo) { SetResult(L("Демо закрыто. Для поиска нажмите «Сканирование диапазонов».")); return; }
        LoadMonitoringDemo();
        SetResult(L("Демо: поиск, запись на устройства и подготовка файлов отключены."));
    }
}

static class ObjectFluent
{
    /// <summary>
    /// This lets a method run on an object built by an initializer while still inside one
    /// expression.
    /// </summary>
    public static T Then<T>(this T value, Action<T> action) { action(value); return value; }
}
