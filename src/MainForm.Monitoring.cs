/*
 * Keeps the monitoring screen in step with fleet state. UpdateControls derives button
 * availability, labels and the selected-device panel from the scan and action flags, the selection
 * and the checked IPs. RefreshMonitoringSummary counts statuses, totals hashrate, rebuilds the
 * issue list and redraws the map. UpdateScope rebuilds mapRanges from the enabled rows of the
 * ranges grid, which UpdateScopeText, RangeCaption and UpdateNetworkMap then read. EditScope hosts
 * the shared ranges grid and group buttons in a modal dialog, then saves and reapplies the scope,
 * while SetTheme repaints everything from the chosen palette.
 */
namespace Toolkit720;

internal sealed partial class MainForm
{
    private void UpdateControls()
    {
        // A scan counts as running while a cancellation source exists, whatever its state;
        // available additionally requires that no device action is running.
        bool busy = scanCancellation is not null;
        bool available = !busy && !runningAction;
        groupPicker.Enabled = !inDemo && available;
        ranges.Enabled = scope.Enabled = renameGroup.Enabled = !inDemo && available;
        devices.Enabled = !runningAction;
        networkMap.Enabled = exceptions.Enabled = !runningAction;
        createGroup.Enabled = available && groups.Count < FleetPreferences.MaxGroups;
        addRange.Enabled = available && ranges.Rows.Count < FleetPreferences.MaxRangesPerGroup;
        deleteRange.Enabled = available && ranges.CurrentCell is not null;
        // At least one group must always remain, so deleting is blocked when only one is left.
        deleteGroup.Enabled = available && groups.Count > 1;
        scan.Enabled = available && !inDemo && discover is not null;
        cancelScan.Visible = busy;
        // The cancel button stays visible for the whole scan but is disabled once cancellation has
        // been requested; the lifted comparison with true also covers a null source.
        cancelScan.Enabled = busy && scanCancellation?.IsCancellationRequested != true;
        demo.Enabled = available && !demoOnly;
        demo.Text = inDemo ? "Выйти из демо" : "Демо";
        demoNotice.Visible = inDemo;

        // Shows the filtered count only when filters hide rows, e.g. 45 rows out of 120 devices
        // gives "Устройства  45 / 120".
        inventory.Text = devices.Rows.Count == fleet.Count
            ? "Устройства  " + fleet.Count.ToString("N0")
            : "Устройства  " + devices.Rows.Count.ToString("N0") + " / " + fleet.Count.ToString("N0");
        inventory.AccessibleDescription = inventory.Text;
        // Only checked devices that pass the current filters count as visible; e.g. 5 checked with
        // 3 visible gives "Отмечено: 3 · скрыто: 2".
        int visibleChecked = VisibleDevices().Count(target => checkedIps.Contains(target.Ip));
        selectionCount.Text = visibleChecked == checkedIps.Count
            ? "Отмечено: " + visibleChecked
            : "Отмечено: " + visibleChecked + " · скрыто: " + (checkedIps.Count - visibleChecked);
        // Tri-state header glyph: nothing checked, every visible row checked, or a partial check;
        // an empty grid shows the empty box because the zero test comes first.
        devices.Columns[0].HeaderText = visibleChecked == 0 ? "□" : visibleChecked == devices.Rows.Count ? "☑" : "◩";
        // Install and update share one button: its caption follows whether a first install is
        // possible, and it is enabled if either action is possible.
        bool firstInstall = selected is not null && CanExecute(selected, DeviceAction.InstallFirmware);
        install.Text = firstInstall ? "Установить…" : "Обновить…";
        install.AccessibleName = firstInstall ? "Установить прошивку" : "Обновить прошивку";
        install.Enabled = available && (firstInstall || selected is not null && CanExecute(selected, DeviceAction.UpdateFirmware));
        remove.Enabled = available && selected is not null && CanExecute(selected, DeviceAction.RestoreStock);
        dashboard.Enabled = details.Enabled = selected is not null;
        actions.Enabled = available && (selected is not null || visibleChecked > 0);
        targetLabel.Text = selected?.Ip ?? "Не выбрано";
        deviceModel.Text = selected?.Model ?? "Выберите строку или IP на карте.";
        deviceState.Text = selected is null ? "" : StatusMarker(selected.Status) + selected.StateText;
        deviceState.ForeColor = selected is null ? palette.Text : palette.StatusColor(selected.Status);
        deviceRate.Text = FormatRate(selected?.Live.CurrentThs);
        deviceTemp.Text = FormatTemperature(selected?.Live.TempMax);
        // With no selection or no temperature reading the lifted comparison is false, so the
        // warning colour appears only for readings of 80 or above.
        deviceTemp.ForeColor = selected?.Live.TempMax >= 80 ? palette.Warning : palette.Text;
        deviceMeta.Text = selected is null
            ? "—"
            : Display(selected.Firmware) + "  ·  " + RangeCaption(selected.Ip)
              + "\r\nОтвет: " + selected.LastResponse.ToString("HH:mm:ss");
        exceptions.Invalidate();
        hints.SetToolTip(deviceModel, selected is null ? "" : Display(selected.Live.Name));
        hints.SetToolTip(deviceRate, "Средний хешрейт: " + FormatRate(selected?.Live.AverageThs));
        hints.SetToolTip(install, firstInstall
            ? "Первая установка на совместимую заводскую прошивку."
            : "Обновление уже установленной совместимой прошивки.");
        hints.SetToolTip(actions, "Отдельные действия для выбранной строки и отмеченных видимых ASIC.");
    }

    /// <summary>
    /// Only Warning and Offline devices are issues; this predicate filters the exception list.
    /// </summary>
    private static bool IsIssue(FleetDevice target) =>
        target.Status is MonitorStatus.Warning or MonitorStatus.Offline;

    private void RefreshMonitoringSummary()
    {
        // Any status other than these three falls into the fourth bucket passed to the strip,
        // computed as the remainder of the fleet count.
        int working = fleet.Values.Count(target => target.Status == MonitorStatus.Running);
        int warning = fleet.Values.Count(target => target.Status == MonitorStatus.Warning);
        int offline = fleet.Values.Count(target => target.Status == MonitorStatus.Offline);
        // Offline devices and devices without a current reading are excluded; OfType<double> drops
        // the null values of the nullable rates.
        double[] rates = fleet.Values
            .Where(target => !target.Offline)
            .Select(target => target.Live.CurrentThs)
            .OfType<double>().ToArray();
        double total = rates.Sum();
        // With no readings the total shows "—" rather than zero; at 1000 TH/s or more it switches
        // units, e.g. 1534.2 becomes "1.5 PH/s".
        string totalText = rates.Length == 0 ? "—" : total >= 1000 ? (total / 1000).ToString("N1") + " PH/s" : total.ToString("N1") + " TH/s";
        // SelectedIndex maps directly into FilterStatuses; -1 means no status filter is
        // highlighted.
        MonitorStatus? filter = statusFilter.SelectedIndex >= 0 ? FilterStatuses[statusFilter.SelectedIndex] : null;
        statusStrip.SetData(working, warning, offline, fleet.Count - working - warning - offline, totalText, filter);
        UpdateExceptionHeading(warning, offline);

        // Offline devices sort first because false orders before true, then the hottest first
        // (missing temperatures last, since null compares lowest), then by IP order.
        object[] issueItems = fleet.Values.Where(IsIssue)
            .OrderBy(target => target.Status != MonitorStatus.Offline)
            .ThenByDescending(target => target.Live.TempMax)
            .ThenBy(target => IpOrder(target.Ip))
            .Select(target => new Issue(target))
            .Cast<object>().ToArray();
        // BeginUpdate and EndUpdate suppress repainting while the whole list is replaced.
        exceptions.BeginUpdate();
        exceptions.Items.Clear();
        exceptions.Items.AddRange(issueItems);
        exceptions.EndUpdate();
        showIssues.Enabled = issueItems.Length > 0;
        // Shows "—" until a completed scan time has been recorded.
        scanTime.Text = "Обход: " + (lastScan is { } completed ? completed.ToString("HH:mm:ss") : "—");
        UpdateNetworkMap();
    }

    /// <summary>
    /// The dark theme shows a two-line heading with the offline and warning breakdown; the light
    /// theme shows only the total.
    /// </summary>
    private void UpdateExceptionHeading(int warning, int offline) =>
        exceptionHeading.Text = darkTheme
            ? "Проблемы: " + (warning + offline).ToString("N0") + "\r\nНет связи: " + offline.ToString("N0") + "  ·  Внимание: " + warning.ToString("N0")
            : "Проблемы в парке    " + (warning + offline).ToString("N0");

    /// <summary>
    /// The map receives a fresh IP and status snapshot of every device, plus the selected range
    /// key, the selected IP and the configured ranges.
    /// </summary>
    private void UpdateNetworkMap() => networkMap.SetData(
        fleet.Values.Select(target => new MonitorDevice(target.Ip, target.Status)).ToArray(),
        selectedRange,
        selected?.Ip,
        mapRanges);

    private void UpdateScope()
    {
        // In demo mode the configured scope is left untouched, including mapRanges and the scope
        // text.
        if (inDemo)
        {
            return;
        }

        // The range list is rebuilt from scratch on every call, so disabled or deleted rows
        // disappear from the map.
        mapRanges = new List<MonitorRange>();
        foreach (DataGridViewRow row in ranges.Rows)
        {
            // Only rows whose first cell holds a boxed true and whose second cell is a non-blank
            // string take part.
            if (!Equals(row.Cells[0].Value, true) || row.Cells[1].Value is not string expression || string.IsNullOrWhiteSpace(expression))
            {
                continue;
            }

            try
            {
                // Only the first and last expanded addresses are kept as the range bounds;
                // expressions that fail validation with ArgumentException are skipped silently.
                IReadOnlyList<string> expanded = Validation.Expand(expression);
                AddMapRange(expanded[0], expanded[^1]);
            }
            catch (ArgumentException)
            {
            }
        }

        // A selected range survives if it still matches a configured range key or if any fleet
        // device passes IsInRange; otherwise the selection is cleared.
        if (selectedRange is not null
            && !mapRanges.Any(range => range.Key == selectedRange)
            && !fleet.Values.Any(target => IsInRange(target.Ip)))
        {
            selectedRange = null;
        }
        UpdateScopeText();
    }

    private void AddMapRange(string first, string last)
    {
        // The key is the single IP or "first-last"; rows that expand to the same bounds produce
        // only one map range.
        string id = first == last ? first : first + "-" + last;
        if (!mapRanges.Any(range => range.Key == id))
        {
            mapRanges.Add(new MonitorRange(id, FormatRange(first, last), IpOrder(first), IpOrder(last)));
        }
    }

    private void UpdateScopeText()
    {
        // At most two captions are shown inline; e.g. four ranges show the first two followed by
        // "+2", and the tooltip lists all of them.
        scopeText.Text = mapRanges.Count == 0
            ? "Нет включённых диапазонов"
            : string.Join("     ", mapRanges.Take(2).Select(range => range.Caption))
              + (mapRanges.Count > 2 ? "     +" + (mapRanges.Count - 2) : "");
        hints.SetToolTip(scopeText, string.Join("\r\n", mapRanges.Select(range => range.Caption)));
        UpdateNetworkMap();
    }

    private static string FormatRange(string first, string last)
    {
        if (first == last)
        {
            return first;
        }

        int prefix = first.LastIndexOf('.');
        return first[..prefix] == last[..last.LastIndexOf('.')] ? first + "–" + last[(last.LastIndexOf('.') + 1)..] : first + " – " + last;
    }

    /// <summary>
    /// Prefers the first configured range containing the IP, then the map's own range lookup, then
    /// "—".
    /// </summary>
    private string RangeCaption(string ip) =>
        mapRanges.FirstOrDefault(range => range.Contains(ip))?.Caption ?? MonitorNetworkMap.RangeFor(ip) ?? "—";

    /// <summary>
    /// The dialog reuses the form's own ranges grid and group and range buttons, so their existing
    /// handlers keep working while it is open.
    /// </summary>
    private void EditScope()
    {
        using Form dialog = CreateMonitorDialog("rangesDialog", "720 — диапазоны · " + groups[activeGroup].Name);
        dialog.AutoSize = false;
        dialog.ClientSize = new Size(560, 360);
        TableLayoutPanel content = new()
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            Padding = new Padding(12),
        };
        content.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        content.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        content.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        content.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        Button ok = MakeButton("Готово", primary: true);
        ok.DialogResult = DialogResult.OK;
        // The single OK button also serves as the cancel button, so Escape closes the dialog
        // through the same path.
        dialog.CancelButton = ok;
        FlowLayoutPanel groupBar = Bar(createGroup, renameGroup, deleteGroup);
        FlowLayoutPanel rangeBar = Bar(addRange, deleteRange, ok);
        Label caption = Caption("IP или диапазон IP-IP · для группы «" + groups[activeGroup].Name + "»");
        caption.AutoSize = true;
        caption.ForeColor = palette.Text;
        content.Controls.Add(groupBar, 0, 0);
        content.Controls.Add(caption, 0, 1);
        content.Controls.Add(ranges, 0, 2);
        content.Controls.Add(rangeBar, 0, 3);
        dialog.Controls.Add(content);
        StyleButton(ok, primary: true);
        // Switching groups inside the dialog retitles the caption; the handler is detached in
        // finally because groupPicker outlives the dialog.
        EventHandler updateTitle = (_, _) => caption.Text = "IP или диапазон IP-IP · для группы «" + groups[activeGroup].Name + "»";
        groupPicker.SelectedIndexChanged += updateTitle;
        try
        {
            ShowMonitorDialog(dialog);
        }
        finally
        {
            groupPicker.SelectedIndexChanged -= updateTitle;
            // EndEdit commits any cell still being edited so that SaveGroupRanges reads the final
            // values.
            ranges.EndEdit();
            SaveGroupRanges();
            // The shared grid and buttons are detached before the using block disposes the dialog,
            // because disposing a form disposes its child controls; the dialog's own OK button is
            // disposed with it.
            content.Controls.Remove(ranges);
            foreach (Button button in new[] { createGroup, renameGroup, deleteGroup })
            {
                groupBar.Controls.Remove(button);
            }
            foreach (Button button in new[] { addRange, deleteRange })
            {
                rangeBar.Controls.Remove(button);
            }
            // The scope is recomputed from the saved rows before the filters are reapplied.
            UpdateScope();
            ApplyFilters();
        }
    }

    private void SetTheme(bool dark)
    {
        // darkTheme also selects the heading layout in UpdateExceptionHeading.
        darkTheme = dark;
        palette = dark ? MonitorPalette.Dark : MonitorPalette.Light;
        theme.Text = dark ? "Тема: тёмная" : "Тема: светлая";
        BackColor = palette.Background;
        ForeColor = palette.Text;
        foreach (Control surface in surfaces)
        {
            surface.BackColor = palette.Surface;
            surface.ForeColor = palette.Text;
        }
        foreach (Control header in headerControls)
        {
            header.BackColor = palette.Header;
            header.ForeColor = palette.HeaderText;
        }
        foreach (Control surface in metricSurfaces)
        {
            // Metric labels take the primary colours, while other metric surfaces take the accent
            // surface.
            surface.BackColor = surface is Label ? palette.Primary : palette.AccentSurface;
            surface.ForeColor = surface is Label ? palette.PrimaryText : palette.Text;
        }
        foreach (Label label in new[] { scopeText, targetLabel, deviceModel, deviceMeta, inventory, exceptionHeading })
        {
            label.ForeColor = palette.Text;
        }
        foreach (Control input in new Control[] { groupPicker, search, statusFilter, exceptions })
        {
            input.BackColor = palette.Surface;
            input.ForeColor = palette.Text;
        }
        actionMenu.BackColor = palette.Surface;
        actionMenu.ForeColor = palette.Text;
        actionMenu.Renderer = palette.CreateMenuRenderer();
        foreach (Button button in new[]
        {
            createGroup, renameGroup, deleteGroup, addRange, deleteRange, scan, cancelScan, demo, scope,
            resetFilters, theme, details, showIssues, dashboard, install, actions
        })
        {
            // Only the scan button gets the primary style.
            StyleButton(button, button == scan);
        }
        foreach (DataGridView grid in new[] { devices, ranges })
        {
            grid.BackgroundColor = palette.Surface;
            grid.GridColor = palette.Border;
            // Each style is copied from the grid's current one, so only the colours change and
            // fonts, alignment and other settings are kept.
            grid.DefaultCellStyle = new DataGridViewCellStyle(grid.DefaultCellStyle)
            {
                BackColor = palette.Surface,
                ForeColor = palette.Text,
                SelectionBackColor = palette.Selection,
                SelectionForeColor = palette.Text,
            };
            grid.RowsDefaultCellStyle = new DataGridViewCellStyle(grid.RowsDefaultCellStyle)
            {
                BackColor = palette.Surface,
                ForeColor = palette.Text,
                SelectionBackColor = palette.Selection,
                SelectionForeColor = palette.Text,
            };
            grid.AlternatingRowsDefaultCellStyle = new DataGridViewCellStyle(grid.AlternatingRowsDefaultCellStyle)
            {
                BackColor = palette.Alternate,
                ForeColor = palette.Text,
                SelectionBackColor = palette.Selection,
                SelectionForeColor = palette.Text,
            };
            grid.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle(grid.ColumnHeadersDefaultCellStyle)
            {
                BackColor = palette.Alternate,
                ForeColor = palette.Text,
                SelectionBackColor = palette.Selection,
                SelectionForeColor = palette.Text,
            };
            grid.Invalidate();
        }
        devices.BorderStyle = BorderStyle.None;
        devices.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
        if (devices.Columns["Ip"] is DataGridViewLinkColumn openLink)
        {
            openLink.LinkColor = openLink.ActiveLinkColor = palette.Accent;
        }
        networkMap.ApplyPalette(palette);
        statusStrip.ApplyPalette(palette);
        // These colours depend on both the palette and the selection, so they are reapplied here
        // as well as in UpdateControls.
        deviceState.ForeColor = selected is null ? palette.Text : palette.StatusColor(selected.Status);
        deviceTemp.ForeColor = selected?.Live.TempMax >= 80 ? palette.Warning : palette.Text;
        deviceRate.ForeColor = palette.Text;
        exceptions.Invalidate();
        // The heading is recounted from the current issue list, splitting entries by their
        // device's Offline flag.
        UpdateExceptionHeading(
            exceptions.Items.Cast<Issue>().Count(issue => !issue.Device.Offline),
            exceptions.Items.Cast<Issue>().Count(issue => issue.Device.Offline));
        dashboard.BackColor = palette.AccentSurface;
        dashboard.ForeColor = palette.Accent;
        dashboard.FlatAppearance.MouseOverBackColor = palette.Selection;
    }

    private void StyleButton(Button button, bool primary)
    {
        // Buttons that are not MonitorButton are left unstyled.
        if (button is MonitorButton monitorButton)
        {
            monitorButton.ApplyPalette(palette, primary);
        }
    }

    /// <summary>
    /// Null values and values that convert to an empty string both display as "—".
    /// </summary>
    private static string Display(object? value) =>
        Convert.ToString(value) is { Length: > 0 } text ? text : "—";

    private static string FormatRate(double? value) =>
        value is null ? "—" : value.Value.ToString("N1", System.Globalization.CultureInfo.CurrentCulture) + " TH/s";

    private static string FormatTemperature(double? value) =>
        value is null ? "—" : value.Value.ToString("N0", System.Globalization.CultureInfo.CurrentCulture) + " °C";

    /// <summary>
    /// Fractional seconds are dropped first, e.g. 93784 seconds gives 1 day, hour 26 % 24 = 2 and
    /// minute 1563 % 60 = 3, which formats as "1д 02:03".
    /// </summary>
    private static string FormatUptime(double value)
    {
        double total = System.Math.Floor(value);
        return System.Math.Floor(total / 86400) + "д "
               + (System.Math.Floor(total / 3600) % 24).ToString("00") + ":"
               + (System.Math.Floor(total / 60) % 60).ToString("00");
    }

    private void ShowDeviceDetails(FleetDevice target)
    {
        FleetTelemetry data = target.Live;
        List<string> lines = new()
        {
            Display(data.Name) + "   ·   " + target.Model + "   ·   " + target.StateText,
            "Прошивка: " + Display(target.Firmware),
            "Хешрейт сейчас: " + FormatRate(data.CurrentThs),
            "Средний хешрейт: " + FormatRate(data.AverageThs),
            $"Время работы: {(data.UptimeSeconds is { } uptime ? FormatUptime(uptime) : "—")}",
            "PCB: " + Display(data.PcbSummary),
            "Чипы: " + Display(data.ChipSummary),
            "Температуры: " + Display(data.TemperatureSummary),
            "Вентиляторы: " + Display(data.FanSummary),
            "",
            "Пулы и воркеры",
        };
        // A "—" placeholder marks an empty pool list, since AddRange would add nothing.
        if (data.Pools.Count == 0)
        {
            lines.Add("—");
        }
        // Each pool takes two lines, and a null Active counts as not active.
        lines.AddRange(data.Pools.Select(pool => $"{pool.Index}: {Display(pool.Url)}\r\n     {Display(pool.Worker)} · {Display(pool.Status)}" + (pool.Active == true ? " · активен" : "")));
        lines.Add("");
        lines.Add("Хеш-платы");
        if (data.Boards.Count == 0)
        {
            lines.Add("—");
        }
        lines.AddRange(
            data.Boards.Select(
                board =>
                    $"Плата {board.Index}: {Display(board.Model)} · чипы {Display(board.DetectedChips)} / {Display(board.ExpectedChips)}\r\n     PCB: {SensorList(board.PcbTemperatures)}; чипы: {SensorList(board.ChipTemperatures)}"));
        ShowTextDetails("Телеметрия · " + target.Ip, string.Join(Environment.NewLine, lines));
    }

    /// <summary>
    /// Each sensor reading is formatted as a whole-degree temperature; an empty list shows "—".
    /// </summary>
    private static string SensorList(IReadOnlyList<double> sensors) =>
        sensors.Count == 0 ? "—" : string.Join(", ", sensors.Select(value => FormatTemperature(value)));

    /// <summary>
    /// Shows the text read-only in a resizable dialog without word wrap, so long pool URLs and
    /// sensor lists scroll instead of wrapping.
    /// </summary>
    private void ShowTextDetails(string title, string text)
    {
        using Form dialog = CreateMonitorDialog("telemetryDialog", "720 — " + title);
        dialog.AutoSize = false;
        dialog.FormBorderStyle = FormBorderStyle.Sizable;
        dialog.ClientSize = new Size(620, 400);
        dialog.Controls.Add(new TextBox
        {
            Text = text,
            ReadOnly = true,
            Multiline = true,
            Dock = DockStyle.Fill,
            ScrollBars = ScrollBars.Both,
            WordWrap = false,
            BackColor = palette.Surface,
            ForeColor = palette.Text,
        });
        ShowMonitorDialog(dialog);
    }
}
